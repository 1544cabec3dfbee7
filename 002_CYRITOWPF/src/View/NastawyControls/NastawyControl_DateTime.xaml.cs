/*
 * Builds the date-and-time settings panel. It keeps the serial port interface passed to it, loads
 * the XAML, and then registers eight numeric inputs, b1 to b8, in that order.
 */
using System.Windows;
using System.Windows.Controls;
using NORNEZO.Authorization;
using NORNEZO.Class;
using NORNEZO.Interface;

namespace NORNEZO.View.NastawyControls
{ 
    public partial class NastawyControl_DateTime : NastawyControl
    {
        /// <summary>
        /// Names SetDateAndTime as the capability tied to this panel's parameters.
        /// </summary>
        protected override AppCapability? RequiredParameterCapability =>
            AppCapability.SetDateAndTime;

        private SerialPortInterface _serialPortInterface {  get; set; }
        
        public NastawyControl_DateTime(SerialPortInterface spi)
        {
            _serialPortInterface = spi;
            
            // The b*_numeric fields exist only after this call, so AddNumerics has to come after
            // it.
            InitializeComponent();
            AddNumerics();
        }

        private void AddNumerics()
        {
            AddNumericControl(b1_numeric);
            AddNumericControl(b2_numeric);
            AddNumericControl(b3_numeric);
            AddNumericControl(b4_numeric);
            AddNumericControl(b5_numeric);
            AddNumericControl(b6_numeric);
            AddNumericControl(b7_numeric);
            AddNumericControl(b8_numeric);   

        }


        
    }
}
