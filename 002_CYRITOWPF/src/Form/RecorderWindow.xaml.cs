/*
 * Shows recorder data in three stacked ScottPlot charts (temperature, digital, state) that are
 * kept in step with a RecorderViewModel. The view model's PlotChanged event rebuilds every chart
 * through Draw. PropertyChanged toggles the extrema overlay, and each temperature render
 * recomputes the extrema for the visible X range. All plots share one aligned layout engine, and X
 * axes are linked across lanes. _plotsDisposed is set on Closed and checked after every await, so
 * work that finishes late does nothing once the charts are disposed.
 */
using CYRITO.Recorder;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.Properties;
using NORNEZO.Recorder;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Hatches;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace NORNEZO.Form;
public partial class RecorderWindow:Window{
/// <summary>
/// One layout engine shared by all plots; it raises HorizontalPaddingChanged when the common
/// padding moves, and QueueAlignedPlotRefresh coalesces those events.
/// </summary>
readonly RecorderAlignedPlotLayout _alignedLayout;
bool _alignmentRefreshQueued,_plotsDisposed;
public RecorderViewModel ViewModel{get;}=new(RecorderDiagnosticLog.Shared);
bool _csvDialogOpen;
/// <summary>
/// The dataset and timeline last drawn, compared in OnPlotChanged to decide whether X limits reset;
/// the overlay is recreated on every Draw.
/// </summary>
RecorderDataset? _drawnDataset;RecorderTimeline? _drawnTimeline;RecorderExtremaOverlay? _extremaOverlay;
/// <summary>
/// X limits for which extrema were last computed; NaN never compares equal, so NaN forces the next
/// render to recompute.
/// </summary>
double _extremaLeft=double.NaN,_extremaRight=double.NaN;
/// <summary>
/// Palette indexed by a channel's position in RecorderChannels.All modulo its length, so a channel
/// keeps its colour whatever the selection is.
/// </summary>
readonly string[] _colors={"#1976D2","#E65100","#2E7D32","#6A1B9A","#00838F","#C62828","#455A64"};
internal RecorderHoverController Hover{get;}
/// <summary>
/// Builds a new array on each access; the order matches the lane kinds in Draw (0 temperature, 1
/// digital, 2 state).
/// </summary>
ScottPlot.WPF.WpfPlot[] Plots=>new[]{TemperaturePlot,DigitalPlot,StatePlot};
public RecorderWindow():this(null){}
internal RecorderWindow(RecorderDiagnosticOperation? readDiagnostics){
InitializeComponent();
Hover=new RecorderHoverController(ChartsScrollViewer,(TemperaturePlot,TemperatureHover),(DigitalPlot,DigitalHover),(StatePlot,StateHover));
Deactivated+=(_,_)=>Hover.Clear();
// The layout evaluates this delegate each time it runs, so hidden plots are left out and current
// pixel sizes are used.
var controls=Plots;_alignedLayout=new(()=>controls.Where(p=>p.IsVisible).Select(p=>(p.Plot,new PixelSize((float)p.ActualWidth,(float)p.ActualHeight))).ToArray());
_alignedLayout.HorizontalPaddingChanged+=QueueAlignedPlotRefresh;
foreach(var p in controls)p.Plot.Layout.LayoutEngine=_alignedLayout;
DataContext=ViewModel;Loaded+=async(_,_)=>await ViewModel.OpenDiagnosticsAsync(readDiagnostics);
ViewModel.PlotChanged+=OnPlotChanged;
ViewModel.PropertyChanged+=ViewModel_PropertyChanged;
TemperaturePlot.Plot.RenderManager.RenderStarting+=TemperatureRenderStarting;
// Teardown order: flag first so pending callbacks bail out, then unsubscribe, then dispose the
// view model and finally unlink and dispose the plots.
Closed+=(_,_)=>{_plotsDisposed=true;Hover.Dispose();_alignedLayout.HorizontalPaddingChanged-=QueueAlignedPlotRefresh;
// After removing the handler, ??= leaves RenderStarting with an empty delegate instead of null.
ViewModel.PlotChanged-=OnPlotChanged;ViewModel.PropertyChanged-=ViewModel_PropertyChanged;var manager=TemperaturePlot.Plot.RenderManager;manager.RenderStarting-=TemperatureRenderStarting;manager.RenderStarting??=(_,_)=>{};ViewModel.Dispose();foreach(var p in Plots){p.Plot.Axes.UnlinkAll();p.Plot.Dispose();}};}
async void OpenCsv_Click(object sender,RoutedEventArgs e){
// _csvDialogOpen blocks a second open or save dialog while one is pending, including across the
// awaits below.
if(_csvDialogOpen||!ViewModel.CanOpen)return;_csvDialogOpen=true;string? directory=null;
try{
directory=await PrepareCsvDirectoryAsync();if(directory is null)return;
var d=RecorderFileDialogs.Open(directory);
if(d.ShowDialog(this)==true)await ViewModel.LoadAsync(d.FileName);
}catch(Exception ex){ShowFolderError(directory??Settings.Default.RecorderLogFolder,ex);}
finally{_csvDialogOpen=false;}}
async void SaveCsv_Click(object sender,RoutedEventArgs e){
if(_csvDialogOpen||!ViewModel.CanSave)return;_csvDialogOpen=true;string? directory=null;
try{
directory=await PrepareCsvDirectoryAsync();if(directory is null)return;
var d=RecorderFileDialogs.Save(directory,ViewModel.Dataset?.SourceName);
if(d.ShowDialog(this)==true)await ViewModel.SaveAsync(d.FileName);
}catch(Exception ex){ShowFolderError(directory??Settings.Default.RecorderLogFolder,ex);}
finally{_csvDialogOpen=false;}}
/// <summary>
/// Returns null both on failure, after showing the error, and when the window closed during the
/// await, so callers simply stop.
/// </summary>
async Task<string?>PrepareCsvDirectoryAsync(){
var directory=Settings.Default.RecorderLogFolder;
try{
directory=PropertiesInterface.GetRecorderLogFolder();
await RecorderFileDialogs.PrepareDirectoryAsync(directory);
return _plotsDisposed?null:directory;
}catch(Exception ex){
ShowFolderError(directory,ex);
return null;
}}
async void OpenReadFolder_Click(object sender,RoutedEventArgs e){
if(!ViewModel.HasReadFile)return;var file=ViewModel.ReadFilePath;
try{
// The folder lookup runs on the thread pool; the Process handle is disposed at once and only the
// launch matters.
var start=await Task.Run(()=>RecorderFileDialogs.SavedFileFolder(file));
if(!_plotsDisposed)using(Process.Start(start)){}
}catch(Exception ex){
ShowFolderError(file,ex);
}}
/// <summary>
/// The view model formats the message into Status, which the box then shows; nothing is shown after
/// close.
/// </summary>
void ShowFolderError(string path,Exception error){
if(_plotsDisposed)return;ViewModel.ReportFolderError(path,error);
MessageBox.Show(this,ViewModel.Status,LocalizationService.GetString("Common_Error"),MessageBoxButton.OK,MessageBoxImage.Error);
}
void Cancel_Click(object sender,RoutedEventArgs e){ViewModel.Cancel();}
void DismissReadNotice_Click(object sender,RoutedEventArgs e)=>ViewModel.DismissReadNotice();
void ApplyTime_Click(object sender,RoutedEventArgs e)=>ViewModel.ApplyTime();
void SelectAll_Click(object sender,RoutedEventArgs e)=>ViewModel.SelectChannels(true);
void SelectNone_Click(object sender,RoutedEventArgs e)=>ViewModel.SelectChannels(false);
/// <summary>
/// Marks wheel events handled so they go no further along their route; zoom goes through the
/// buttons instead.
/// </summary>
void Plot_MouseWheel(object sender,MouseWheelEventArgs e)=>e.Handled=true;
void ZoomXIn_Click(object sender,RoutedEventArgs e)=>ZoomX(1.5);
void ZoomXOut_Click(object sender,RoutedEventArgs e)=>ZoomX(1/1.5);
void ZoomYIn_Click(object sender,RoutedEventArgs e)=>ZoomY((sender as FrameworkElement)?.Tag as WpfPlot,1.5);
void ZoomYOut_Click(object sender,RoutedEventArgs e)=>ZoomY((sender as FrameworkElement)?.Tag as WpfPlot,1/1.5);
void ShowAll_Click(object sender,RoutedEventArgs e)=>Draw(true);
void TimeRange_Click(object sender,RoutedEventArgs e){
if(ViewModel.Timeline is null||!ViewModel.HasCalendarTime)return;
// The button Tag must be the name of a RecorderTimeRange member; Enum.Parse throws otherwise.
var range=Enum.Parse<RecorderTimeRange>((string)((Button)sender).Tag);
var limits=ViewModel.Timeline.GetTimeRange(range);
foreach(var p in Plots)p.Plot.Axes.SetLimitsX(limits.Item1,limits.Item2);
RefreshPlots();}
/// <summary>
/// A new dataset object or a different timeline resets the X range; other changes, such as channel
/// selection, keep the current view.
/// </summary>
void OnPlotChanged(object? sender,EventArgs e){Draw(!ReferenceEquals(_drawnDataset,ViewModel.Dataset)||_drawnTimeline!=ViewModel.Timeline);}
void Draw(bool reset){
if(ViewModel.Dataset is null||ViewModel.Timeline is null)return;
Hover.BeginUpdate(ViewModel.Dataset,ViewModel.Timeline);
// Current limits are read before Clear so that a non-reset redraw can restore the X range.
var current=Plots.FirstOrDefault(c=>c.IsVisible)?.Plot.Axes.GetLimits();
foreach(var p in Plots){p.Plot.Axes.UnlinkAll();p.Plot.Clear();}
var kinds=new[]{RecorderChannelKind.Temperature,RecorderChannelKind.Digital,RecorderChannelKind.State};
for(int lane=0;lane<Plots.Length;lane++){
var control=Plots[lane];var plot=control.Plot;var channels=ViewModel.Selected(kinds[lane]);
// Digital lanes are stacked 2 apart and state lanes 4 apart, since state values reach 3 and
// digital values reach 1.
double spacing=kinds[lane]==RecorderChannelKind.State?4:2;var labels=new ScottPlot.TickGenerators.NumericManual();var hoverTraces=new List<RecorderHoverTrace>();
// Temperatures share one real scale, so only digital and state traces get an offset; for example,
// the third digital channel sits at 4.
for(int i=0;i<channels.Length;i++){var channel=channels[i];double offset=kinds[lane]==RecorderChannelKind.Temperature?0:i*spacing;
int colorIndex=RecorderChannels.All.ToList().FindIndex(item=>item.Id==channel.Channel.Id);bool legend=true;var segments=RecorderSeriesBuilder.Build(ViewModel.Dataset,ViewModel.Timeline,channel.Channel);
hoverTraces.Add(new(channel.Name,kinds[lane],RecorderHoverLayer.FrozenBrush(_colors[colorIndex%_colors.Length]),offset,new(segments,kinds[lane]!=RecorderChannelKind.Temperature)));
foreach(var series in segments){
// A series of one point gets a size-4 marker, because a line of zero length would be invisible.
var scatter=plot.Add.Scatter(series.X,series.Y.Select(y=>y+offset).ToArray());scatter.Color=ScottPlot.Color.FromHex(_colors[colorIndex%_colors.Length]);scatter.LineWidth=1.5f;scatter.MarkerSize=series.X.Length==1?4:0;
if(kinds[lane]!=RecorderChannelKind.Temperature)scatter.ConnectStyle=ScottPlot.ConnectStyle.StepHorizontal;
// Only the first segment of a channel carries the legend text, so each channel appears in the
// legend once.
scatter.LegendText=legend?channel.Name:"";legend=false;}
if(kinds[lane]!=RecorderChannelKind.Temperature){
labels.AddMajor(offset,channel.Name+" 0");
// Each lane gets two labels, "name 0" at its base and "1" or "3" at its top level.
labels.AddMajor(offset+(kinds[lane]==RecorderChannelKind.State?3:1),kinds[lane]==RecorderChannelKind.State?"3":"1");}}
Hover.SetTraces(control,hoverTraces);
plot.HideLegend();
if(kinds[lane]==RecorderChannelKind.Temperature){plot.YLabel("°C");if(channels.Length>0)plot.ShowLegend(Alignment.UpperRight);}
else{plot.Axes.Left.TickGenerator=labels;FitLaneY(control,channels.Length,spacing);control.Height=Math.Max(lane==1?210:185,channels.Length*58+80);}
if(ViewModel.Timeline.UsesCalendarTime){
plot.Axes.Bottom.TickGenerator=new RecorderTimeTickGenerator(null,TimeTickWidth);plot.XLabel(LocalizationService.GetString("Recorder_TimeAxis"));}
else if(ViewModel.Timeline.UsesRelativeTime){
var start=ViewModel.Dataset.Records[0].Time;plot.Axes.Bottom.TickGenerator=new RecorderTimeTickGenerator(new DateTime(2000,start.Month,start.Day,start.Hour,start.Minute,start.Second),TimeTickWidth);
plot.XLabel(LocalizationService.GetString("Recorder_RelativeTimeAxis"));}
else{plot.Axes.NumericTicksBottom();
// Sample-index axis: a tick gets a label only when it lies within .01 of a valid record index,
// showing that record's time with its space turned into a line break.
plot.Axes.Bottom.TickGenerator=new ScottPlot.TickGenerators.NumericAutomatic{LabelFormatter=x=>{var i=(int)Math.Round(x);return Math.Abs(x-i)<.01&&i>=0&&i<ViewModel.Dataset.Records.Count?ViewModel.Dataset.Records[i].Time.ToCsv().Replace(" ","\n"):"";}};
plot.XLabel(LocalizationService.GetString("Recorder_SampleAxis"));}
if(kinds[lane]==RecorderChannelKind.Temperature)plot.Axes.AutoScaleY();
if(!reset&&current.HasValue)plot.Axes.SetLimitsX(current.Value.Left,current.Value.Right);
else{var min=ViewModel.Timeline.Points.Min(p=>p.X);var max=ViewModel.Timeline.Points.Max(p=>p.X);var minimumPadding=ViewModel.Timeline.UsesCalendarTime?1d/1440:ViewModel.Timeline.UsesRelativeTime?1:0.5;var padding=Math.Max((max-min)*0.02,minimumPadding);plot.Axes.SetLimitsX(min-padding,max+padding);}
}
// The overlay is added after the lanes are rebuilt, because Clear removed the previous one; NaN
// limits force new extrema.
_extremaOverlay=new RecorderExtremaOverlay{IsVisible=ViewModel.ShowExtrema};TemperaturePlot.Plot.PlottableList.Add(_extremaOverlay);_extremaLeft=_extremaRight=double.NaN;
// Each plot is linked to every other on X only, after its limits are set, so each lane keeps its
// own Y.
foreach(var control in Plots)foreach(var other in Plots.Where(c=>c!=control))control.Plot.Axes.Link(other,true,false);
_drawnDataset=ViewModel.Dataset;_drawnTimeline=ViewModel.Timeline;RefreshPlots();}
float TimeTickWidth(){return (float)TemperaturePlot.ActualWidth*0.7f;}
void ZoomX(double factor){
var source=Plots.FirstOrDefault(p=>p.IsVisible);if(source is null||!ViewModel.HasData)return;
// Zooms the first visible plot and copies its X limits to all plots, hidden ones included.
source.Plot.Axes.Zoom(factor,1);var limits=source.Plot.Axes.GetLimits();foreach(var p in Plots)p.Plot.Axes.SetLimitsX(limits.Left,limits.Right);RefreshPlots();}
void ZoomY(WpfPlot? control,double factor){
if(!ViewModel.HasData||control is null||!control.IsVisible)return;
control.Plot.Axes.Zoom(1,factor);RefreshPlots();}
void FitY_Click(object sender,RoutedEventArgs e){
if(ViewModel.Dataset is null||ViewModel.Timeline is null||(sender as FrameworkElement)?.Tag is not WpfPlot control||!control.IsVisible)return;
if(control==TemperaturePlot){
var limits=control.Plot.Axes.GetLimits();var ranges=ViewModel.Selected(RecorderChannelKind.Temperature).Select(c=>RecorderExtrema.Find(ViewModel.Dataset,ViewModel.Timeline,c.Channel,limits.Left,limits.Right)).Where(r=>r is not null).ToArray();
// Y spans the extrema of all selected temperature channels in view, plus 8% padding with a floor
// of 0.5: min 20 and max 30 give 19.2..30.8.
if(ranges.Length==0)return;double min=ranges.Min(s=>s.Minimum.Value),max=ranges.Max(s=>s.Maximum.Value),padding=Math.Max((max-min)*.08,.5);
control.Plot.Axes.SetLimitsY(min-padding,max+padding);}
else{
bool state=control==StatePlot;var kind=state?RecorderChannelKind.State:RecorderChannelKind.Digital;
FitLaneY(control,ViewModel.Selected(kind).Length,state?4:2);
}
RefreshPlots();}
/// <summary>
/// Upper limit is count*spacing-0.7, which is 0.3 above the top level of the highest lane: 3
/// digital channels give 5.3, since the top lane sits at 4 and its high level at 5; zero channels
/// fall back to 1.3.
/// </summary>
static void FitLaneY(WpfPlot control,int count,double spacing){control.Plot.Axes.SetLimitsY(-0.3,Math.Max(1.3,((count-1)*spacing)+spacing-0.7));}
void ViewModel_PropertyChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e){
if(e.PropertyName!=nameof(RecorderViewModel.ShowExtrema))return;
if(_extremaOverlay is not null)_extremaOverlay.IsVisible=ViewModel.ShowExtrema;
TemperaturePlot.Refresh();
}
/// <summary>
/// Runs before every temperature render, so panning or zooming in any way refreshes the extrema.
/// </summary>
void TemperatureRenderStarting(object? sender,RenderPack e)=>UpdateExtrema();
void UpdateExtrema(){
if(_extremaOverlay is null||ViewModel.Dataset is null||ViewModel.Timeline is null)return;
var limits=TemperaturePlot.Plot.Axes.GetLimits();
// Skips recomputing when the X limits are not real numbers or have not changed since the last
// pass.
if(!limits.IsRealX||(_extremaLeft==limits.Left&&_extremaRight==limits.Right))return;
_extremaLeft=limits.Left;_extremaRight=limits.Right;
var markers=new List<RecorderExtremaMarker>();var summaries=new List<RecorderExtremaSummary>();
var channels=ViewModel.Selected(RecorderChannelKind.Temperature);
for(int i=0;i<channels.Length;i++){
var channel=channels[i];var colorIndex=RecorderChannels.All.ToList().FindIndex(item=>item.Id==channel.Channel.Id);var color=_colors[colorIndex%_colors.Length];
var plotColor=ScottPlot.Color.FromHex(color);
var range=RecorderExtrema.Find(ViewModel.Dataset,ViewModel.Timeline,channel.Channel,limits.Left,limits.Right);
// A channel with no extrema in range still gets a summary with empty times, so the list covers
// every selected channel.
var minimumTime=range is null?"":RecorderExtremaSummary.FormatTime(ViewModel.Dataset,ViewModel.Timeline,range.Minimum.RecordPosition);
var maximumTime=range is null?"":RecorderExtremaSummary.FormatTime(ViewModel.Dataset,ViewModel.Timeline,range.Maximum.RecordPosition);
summaries.Add(new(channel.Channel.Id,channel.Name,color,range,minimumTime,maximumTime));
if(range is null)continue;
// The label name drops the first four characters of the Id; when min and max share a record, one
// combined marker replaces the pair.
var name=channel.Channel.Id[4..];var sameRecord=range.Minimum.RecordPosition==range.Maximum.RecordPosition;
markers.Add(new(new(range.Minimum.X,range.Minimum.Value),LocalizationService.Format(sameRecord?"Recorder_ExtremaBothLabelFormat":"Recorder_ExtremaMinLabelFormat",name,range.Minimum.Value),plotColor,false));
if(!sameRecord)markers.Add(new(new(range.Maximum.X,range.Maximum.Value),LocalizationService.Format("Recorder_ExtremaMaxLabelFormat",name,range.Maximum.Value),plotColor,true));
}
_extremaOverlay.Markers=markers.AsReadOnly();
ViewModel.SetExtremaSummaries(summaries.AsReadOnly());
}
void QueueAlignedPlotRefresh(){
if(_alignmentRefreshQueued||_plotsDisposed)return;_alignmentRefreshQueued=true;
// Runs at Render priority and clears the flag first, so padding changes during these refreshes can
// queue another pass.
Dispatcher.InvokeAsync(()=>{_alignmentRefreshQueued=false;if(_plotsDisposed)return;
foreach(var control in Plots.Where(p=>p.IsVisible&&_alignedLayout.NeedsAlignment(p.Plot)))control.Refresh();
},System.Windows.Threading.DispatcherPriority.Render);
}
/// <summary>
/// Extrema are updated before the refresh, so the overlay and the summaries match the new limits.
/// </summary>
void RefreshPlots(){UpdateExtrema();foreach(var p in Plots)p.Refresh();}
}
