/*
 * Runs a two-phase USB power test on the connected wheel and plots the results with OxyPlot. The
 * first phase lights red, then adds green, then blue. At each level it samples the 5V and 3.3V
 * rails and plots them against an interpolated expected curve. It grades four plateau readings by
 * the ratio of measured to expected voltage, and the worst ratio becomes the overall grade. The
 * optional second phase sweeps all channels together from 0 to 255 and stops or asks at the 5V
 * threshold, then recommends a brightness 95% of the failing level. The device reference comes
 * from the HID manager singleton and is cleared on disconnect through the dispatcher, and the test
 * loops re-check it after each await while IsRunning gates the run command.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DRADARIO.Plugin.V133.Common.Utilities;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.Views;

namespace DRADARIO.Plugin.V133.ViewModels
{
    public class PowerHealthViewModel : ViewModelBase
    {
        /// <summary>
        /// Expected 5V rail readings in millivolts for the four plateau steps, falling as more
        /// channels light. AddStep divides each measured plateau value by one of these, and
        /// ExpectedVoltageAt interpolates between them to draw the reference curve.
        /// </summary>
        private const int VExp_Idle_mV = 5025;
        private const int VExp_Red_mV = 4835;
        private const int VExp_Yellow_mV = 4660;
        private const int VExp_White_mV = 4475;

        /// <summary>
        /// Default left-axis range in millivolts. EnsureVAxisCovers widens it so that any reading
        /// keeps VAxisPadding of margin, and both reset methods restore it before each phase.
        /// </summary>
        private const int VAxisDefaultMin = 3000;
        private const int VAxisDefaultMax = 5085;
        private const int VAxisPadding = 60;

        /// <summary>
        /// With a step of 2, each ramp loop samples levels 2, 4, … 126, which is 63 points, and
        /// stops once the level passes 127. Full level 127 is therefore read separately as the
        /// plateau value. Each point waits RampStepDelayMs after painting, then averages
        /// RampSamplesPerPoint reads spaced RampSampleIntervalMs apart.
        /// </summary>
        private const int RampMaxLevel = 127;
        private const int RampStepSize = 2;
        private const int RampStepDelayMs = 10;
        private const int RampSamplesPerPoint = 3;
        private const int RampSampleIntervalMs = 5;

        /// <summary>
        /// In the brightness sweep, a 5V reading at or below this value triggers the
        /// stop-or-continue prompt. The same value draws the flat reference line, and the sweep's
        /// lower axis bound of 3440 is this value minus VAxisPadding.
        /// </summary>
        private const int VStopThresholdMv = 3500;

        /// <summary>
        /// While 5V stays above this value the sweep advances RampStepSizeFast levels per point; at
        /// or below it the sweep advances RampStepSizeSlow, so points are denser near the
        /// threshold.
        /// </summary>
        private const int VWarnThresholdMv = 3750;
        private const int RampStepSizeFast = 4;
        private const int RampStepSizeSlow = 1;

        private DRADARIOPorsche911CupDevice _device;
        private bool _disposed;
        private PlotModel _plotModel;
        private AreaSeries _vSeries;
        private AreaSeries _v33Series;
        private LineSeries _iSeries;
        private AreaSeries _refSeries;
        /// <summary>
        /// Ramp position (0–150) of the last point SampleOnceAsync plotted. It is reset to 0 at
        /// each run, and AbortWithPowerWarning reports a failure level only when it is above 0.
        /// </summary>
        private double _lastSuccessfulPct;
        private LinearAxis _xAxis;
        private LinearAxis _vAxis;
        private LinearAxis _iAxis;

        public DRADARIOPluginSettings Settings { get; }
        public PlotModel PlotModel
        {
            get => _plotModel;
            private set => SetProperty(ref _plotModel, value);
        }

        private bool _isRunning;
        /// <summary>
        /// A change re-queries CanExecute, so the run command disables while a test runs and
        /// enables again after it.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                if (SetProperty(ref _isRunning, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Controller with every input binding removed, so the plot ignores mouse and keyboard
        /// gestures such as pan, zoom and tracker.
        /// </summary>
        private static OxyPlot.PlotController BuildLockedController()
        {
            var c = new OxyPlot.PlotController();
            c.UnbindAll();
            return c;
        }

        private string _statusMessage = "Ready. Click Run Power Health Test to begin.";
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        private string _overallGrade = "—";
        /// <summary>
        /// "—" stands for no grade. HasOverall reads the backing field, so it is raised on every
        /// change.
        /// </summary>
        public string OverallGrade
        {
            get => _overallGrade;
            private set
            {
                if (SetProperty(ref _overallGrade, value))
                {
                    OnPropertyChanged(nameof(HasOverall));
                }
            }
        }

        private string _overallMessage = "";
        public string OverallMessage
        {
            get => _overallMessage;
            private set => SetProperty(ref _overallMessage, value);
        }

        private string _maxBrightnessMessage = "";
        public string MaxBrightnessMessage
        {
            get => _maxBrightnessMessage;
            private set
            {
                if (SetProperty(ref _maxBrightnessMessage, value))
                {
                    OnPropertyChanged(nameof(HasMaxBrightness));
                }
            }
        }

        /// <summary>
        /// HasResults is raised by the Steps CollectionChanged handler set in the constructor;
        /// HasOverall treats an empty grade and "—" alike.
        /// </summary>
        public bool HasResults => Steps.Count > 0;
        public bool HasOverall => !string.IsNullOrEmpty(_overallGrade) && _overallGrade != "—";
        public bool HasMaxBrightness => !string.IsNullOrEmpty(_maxBrightnessMessage);

        public ICommand RunTestCommand { get; }
        public ObservableCollection<PowerHealthStepResult> Steps { get; } = new ObservableCollection<PowerHealthStepResult>();
        public PlotController PlotController { get; } = BuildLockedController();

        /// <summary>
        /// Subscribes to the manager singleton's device events, which Dispose removes again. The
        /// command can execute only when no test is running and a bound device reports connected.
        /// BindCurrentDevice picks up a wheel that was already connected before this view model
        /// existed.
        /// </summary>
        public PowerHealthViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;
            Steps.CollectionChanged += (_, __) => OnPropertyChanged(nameof(HasResults));
            BuildPlotModel();
            HIDDeviceManager.Instance.DeviceConnected += OnDeviceConnected;
            HIDDeviceManager.Instance.DeviceDisconnected += OnDeviceDisconnected;
            RunTestCommand = new RelayCommand(async _ => await RunTestAsync(), _ => !IsRunning && (_device?.IsConnected ?? false));
            BindCurrentDevice();
        }

        /// <summary>
        /// All four series share one model. The 5V, 3.3V and reference series use the "V" axis, and
        /// the current line uses the hidden "I" axis. The axes are kept in fields so each phase's
        /// reset method can change ranges and titles.
        /// </summary>
        private void BuildPlotModel()
        {
            var m = new PlotModel
            {
                Background = OxyColors.Undefined,
                PlotAreaBackground = OxyColor.FromRgb(13, 14, 16),
                PlotAreaBorderColor = OxyColors.Transparent,
                TextColor = OxyColor.FromRgb(122, 119, 112),
                IsLegendVisible = false,
            };

            _xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = null,
                Minimum = 0,
                Maximum = 150,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                AxislineStyle = LineStyle.None,
                TicklineColor = OxyColor.FromArgb(51, 122, 119, 112),
                TextColor = OxyColor.FromRgb(122, 119, 112),
                FontSize = 10,
                MajorStep = 30,
                MinorStep = 10,
                MajorTickSize = 4,
                MinorTickSize = 2,
            };

            _vAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Key = "V",
                Title = "mV",
                Minimum = VAxisDefaultMin,
                Maximum = VAxisDefaultMax,
                IsAxisVisible = true,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                AxislineStyle = LineStyle.None,
                TicklineColor = OxyColor.FromArgb(51, 122, 119, 112),
                TextColor = OxyColor.FromRgb(122, 119, 112),
                TitleColor = OxyColor.FromRgb(122, 119, 112),
                FontSize = 10,
                TitleFontSize = 10,
                MajorStep = 500,
                MinorStep = 100,
                MajorTickSize = 4,
                MinorTickSize = 2,
            };

            _iAxis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Key = "I",
                Minimum = 0,
                IsAxisVisible = false,
                IsZoomEnabled = false,
                IsPanEnabled = false,
            };

            m.Axes.Add(_xAxis);
            m.Axes.Add(_vAxis);
            m.Axes.Add(_iAxis);

            _v33Series = new AreaSeries
            {
                Title = "3.3V measured",
                Color = OxyColor.FromRgb(239, 159, 39),
                Fill = OxyColor.FromArgb(56, 239, 159, 39),
                StrokeThickness = 1.8,
                Smooth = true,
                YAxisKey = "V",
            };

            _vSeries = new AreaSeries
            {
                Title = "5V measured",
                Color = OxyColor.FromRgb(225, 6, 0),
                Fill = OxyColor.FromArgb(56, 225, 6, 0),
                StrokeThickness = 2.0,
                Smooth = true,
                YAxisKey = "V",
            };

            _iSeries = new LineSeries
            {
                Title = "LED current",
                Color = OxyColor.FromRgb(196, 193, 184),
                StrokeThickness = 1.2,
                Smooth = true,
                YAxisKey = "I",
            };

            _refSeries = new AreaSeries
            {
                Title = "V expected (reference)",
                Color = OxyColor.FromRgb(232, 230, 224),
                Fill = OxyColors.Transparent,
                StrokeThickness = 2.5,
                YAxisKey = "V",
            };

            m.Series.Add(_v33Series);
            m.Series.Add(_vSeries);
            m.Series.Add(_iSeries);
            m.Series.Add(_refSeries);

            PlotModel = m;
        }

        /// <summary>
        /// Clears all points and restores the 0–150 x-range, which is three 50-wide segments for
        /// red, yellow and white. It also restores the default voltage range, because
        /// EnsureVAxisCovers may have widened it in an earlier run.
        /// </summary>
        private void ResetSeriesForRamp()
        {
            _vSeries.Points.Clear();
            _v33Series.Points.Clear();
            _iSeries.Points.Clear();
            _refSeries.Points.Clear();

            _iSeries.IsVisible = false;
            _iAxis.IsAxisVisible = false;

            _xAxis.Minimum = 0;
            _xAxis.Maximum = 150;
            _xAxis.Title = "Brightness % (Idle → Red → Yellow → White)";

            _vAxis.Minimum = VAxisDefaultMin;
            _vAxis.Maximum = VAxisDefaultMax;

            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// The x-axis becomes 0–100 % of level 255, and the reference series holds only a flat line
        /// at the stop threshold across that range.
        /// </summary>
        private void ResetSeriesForMaxBright()
        {
            _vSeries.Points.Clear();
            _v33Series.Points.Clear();
            _iSeries.Points.Clear();
            _refSeries.Points.Clear();

            _refSeries.Points.Add(new OxyPlot.DataPoint(0, VStopThresholdMv));
            _refSeries.Points.Add(new OxyPlot.DataPoint(100, VStopThresholdMv));

            _iSeries.IsVisible = false;
            _iAxis.IsAxisVisible = false;

            _xAxis.Minimum = 0;
            _xAxis.Maximum = 100;
            _xAxis.Title = "Brightness % (full RGB sweep 0 → 255)";

            _vAxis.Minimum = 3440;
            _vAxis.Maximum = VAxisDefaultMax;

            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// The cast yields null when the current device is of another type, which leaves the
        /// command disabled.
        /// </summary>
        private void BindCurrentDevice()
        {
            _device = HIDDeviceManager.Instance.CurrentDevice as DRADARIOPorsche911CupDevice;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Invoke runs the rebinding on the UI thread, the thread where the command and the test
        /// continuations read _device. When there is no Application the event is ignored.
        /// </summary>
        private void OnDeviceConnected(object sender, IHIDDevice device)
        {
            Application.Current?.Dispatcher.Invoke(BindCurrentDevice);
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                _device = null;
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>
        /// Clears the previous results, then runs the three colour ramps followed by the four
        /// grades and the overall verdict. If the user agrees, it continues into the brightness
        /// sweep. Any null sample aborts through AbortWithPowerWarning, and the finally clears
        /// IsRunning on every path.
        /// </summary>
        private async Task RunTestAsync()
        {
            if (_device == null || !_device.IsConnected) return;
            IsRunning = true;
            Steps.Clear();
            OverallGrade = "—";
            OverallMessage = "";
            MaxBrightnessMessage = "";
            _lastSuccessfulPct = 0;
            ResetSeriesForRamp();
            StatusMessage = "Preparing wheel for test...";
            PlotModel.InvalidatePlot(true);

            try
            {
                // Sends the button configuration and pauses 150 ms before the first LED write.
                await _device.SendTabExitButtonConfigAsync();
                await Task.Delay(150);

                var measureStart = Stopwatch.StartNew();

                StatusMessage = "Measuring red ramp...";
                // Idle baseline with all channels off, plotted at x = 0. SampleOnceAsync returns
                // null when painting fails, the device is gone or no diagnostics arrive.
                DRADARIODiagnostics idleAvg = await SampleOnceAsync(0, 0, 0, 0);
                if (idleAvg == null) { AbortWithPowerWarning(); return; }

                int level = RampStepSize;
                while (level <= RampMaxLevel)
                {
                    // The red ramp maps onto x 0–50; for example, level 64 plots at 64 / 127 × 50
                    // ≈ 25.2.
                    double gPct_r = (level / (double)RampMaxLevel) * 50.0;
                    StatusMessage = $"Measuring red ramp...   {measureStart.Elapsed.TotalSeconds:F1}s";
                    var d = await SampleOnceAsync((byte)level, 0, 0, gPct_r);
                    if (d == null) { AbortWithPowerWarning(); return; }
                    level += RampStepSize;
                }

                // Plateau reading at full red, plotted at x = 50. The grading uses this value, not
                // the ramp points.
                DRADARIODiagnostics redAvg = await SampleOnceAsync(RampMaxLevel, 0, 0, 50);
                if (redAvg == null) { AbortWithPowerWarning(); return; }

                level = RampStepSize;
                while (level <= RampMaxLevel)
                {
                    // Red is held at 127 while green climbs, mapping onto x 50–100.
                    double gPct_y = 50.0 + (level / (double)RampMaxLevel) * 50.0;
                    StatusMessage = $"Measuring yellow ramp...   {measureStart.Elapsed.TotalSeconds:F1}s";
                    var d = await SampleOnceAsync(RampMaxLevel, (byte)level, 0, gPct_y);
                    if (d == null) { AbortWithPowerWarning(); return; }
                    level += RampStepSize;
                }

                DRADARIODiagnostics yellowAvg = await SampleOnceAsync(RampMaxLevel, RampMaxLevel, 0, 100);
                if (yellowAvg == null) { AbortWithPowerWarning(); return; }

                level = RampStepSize;
                while (level <= RampMaxLevel)
                {
                    // Red and green are held at 127 while blue climbs, mapping onto x 100–150.
                    double gPct_w = 100.0 + (level / (double)RampMaxLevel) * 50.0;
                    StatusMessage = $"Measuring white ramp...   {measureStart.Elapsed.TotalSeconds:F1}s";
                    var d = await SampleOnceAsync(RampMaxLevel, RampMaxLevel, (byte)level, gPct_w);
                    if (d == null) { AbortWithPowerWarning(); return; }
                    level += RampStepSize;
                }

                DRADARIODiagnostics whiteAvg = await SampleOnceAsync(RampMaxLevel, RampMaxLevel, RampMaxLevel, 150);
                if (whiteAvg == null) { AbortWithPowerWarning(); return; }

                measureStart.Stop();
                StatusMessage = "Turning LEDs off...";
                // Re-checked because the disconnect handler may have nulled _device during the
                // awaits above.
                if (_device != null) await _device.PaintAllLedsAsync(0, 0, 0, 50);

                // The four plateau readings become table rows; the hex strings are display
                // swatches for each step.
                AddStep("Idle (LEDs off)", "#000000", idleAvg, VExp_Idle_mV);
                AddStep("Red @ 50%", "#800000", redAvg, VExp_Red_mV);
                AddStep("Yellow @ 50%", "#808000", yellowAvg, VExp_Yellow_mV);
                AddStep("White @ 50%", "#808080", whiteAvg, VExp_White_mV);

                ComputeOverallVerdict();
                StatusMessage = "Test complete.";

                // IsRunning is cleared before the prompt so the finished test shows as idle, and
                // it is set again only if the user accepts the sweep.
                IsRunning = false;
                await Task.Yield();
                bool proceed = DRADARIO.Plugin.V133.Views.PowerHealthResultDialog.Confirm(
                    "ESTIMATE MAX BRIGHTNESS",
                    "RUN BRIGHTNESS BENCHMARK?",
                    "The test takes around 30 seconds and will turn the LEDs off when complete. It will give you a recommended LEDs brightness for your USB setup.",
                    okLabel:"YES", cancelLabel:"NO");
                if (proceed)
                {
                    IsRunning = true;
                    await RunMaxBrightnessAsync();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either phase end here. Only the status text changes; grades and
                // messages already set are kept.
                StatusMessage = "Test aborted: " + ex.Message;
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Ratio is measured over expected; for example, 4100 / 4475 ≈ 0.916 grades as Good. An
        /// expected value of 0 gives ratio 0, which grades as Critical.
        /// </summary>
        private void AddStep(string name, string swatch, DRADARIODiagnostics d, int vExp)
        {
            int v5 = d.Rail5VMillivolts;
            double ratio = vExp > 0 ? (double)v5 / vExp : 0;
            var (grade, message) = ClassifyQuality(ratio);
            Steps.Add(new PowerHealthStepResult
            {
                StepName = name,
                ColorSwatch = swatch,
                LedCurrentMa = d.LedsLoadMilliamps,
                VMeasuredMv = v5,
                VExpectedMv = vExp,
                Ratio = ratio,
                QualityMessage = message,
                QualityGrade = grade,
            });
        }

        /// <summary>
        /// Sweeps R = G = B together from level 0 upward, plotting the 5V and 3.3V rails. It stops
        /// on a write failure, a disconnect, no readings, or the user's STOP at the threshold. It
        /// then derives a recommended level, a message and a result dialog from how the sweep
        /// ended.
        /// </summary>
        private async Task RunMaxBrightnessAsync()
        {
            if (_device == null || !_device.IsConnected)
            {
                MaxBrightnessMessage = "Wheel not connected — cannot estimate.";
                return;
            }
            // The disconnect handler nulls _device mid-sweep, so the writes and reads keep this
            // reference and the field is only checked for the disconnect.
            var device = _device;

            ResetSeriesForMaxBright();

            await device.SendTabExitButtonConfigAsync();
            await Task.Delay(150);

            // cliffLevel is set only when the user chooses STOP, and lastSafeLevel is the highest
            // level whose 5V stayed above the threshold. acceptedRisk suppresses further prompts
            // after CONTINUE. stopReason is shown as status and is also searched for substrings
            // after the loop.
            int? cliffLevel = null;
            int lastSafeLevel = 0;
            bool acceptedRisk = false;
            string stopReason = "ramp completed without crossing the threshold";

            try
            {
                int level = 0;
                while (level <= 255)
                {
                    // A false return from the write ends the sweep, and that reason counts as a
                    // hard failure later.
                    if (!await device.PaintAllLedsAsync((byte)level, (byte)level, (byte)level, 0))
                    {
                        stopReason = $"USB write failed at level {level}";
                        break;
                    }
                    await Task.Delay(RampStepDelayMs);

                    // The field is checked rather than the local copy, since only the field is
                    // cleared by the disconnect handler.
                    if (_device == null || !_device.IsConnected)
                    {
                        stopReason = $"Wheel disconnected at level {level} (likely brownout)";
                        break;
                    }

                    // Averages only the reads that returned data; if none do, the sweep stops as a
                    // brownout.
                    long sumV = 0, sum33 = 0, sumI = 0;
                    int ok = 0;
                    for (int i = 0; i < RampSamplesPerPoint; i++)
                    {
                        var d = await device.RefreshDiagnosticsAsync();
                        if (d != null)
                        {
                            sumV += d.Rail5VMillivolts;
                            sum33 += d.Rail3V3Millivolts;
                            sumI += d.LedsLoadMilliamps;
                            ok++;
                        }
                        if (i < RampSamplesPerPoint - 1) await Task.Delay(RampSampleIntervalMs);
                    }

                    if (ok == 0)
                    {
                        stopReason = $"Wheel stopped responding at level {level} (likely brownout)";
                        break;
                    }

                    int v5 = (int)(sumV / ok);
                    int v33 = (int)(sum33 / ok);
                    // Percent of full level 255; for example, level 128 gives ≈ 50.2 %.
                    double pct = (level / 255.0) * 100.0;
                    string status = v5 > VWarnThresholdMv ? "scanning" : "approaching cliff";
                    StatusMessage = $"Maxbright ({status}): level {level}/255 → V={v5} mV";

                    _vSeries.Points.Add(new OxyPlot.DataPoint(pct, v5));
                    _v33Series.Points.Add(new OxyPlot.DataPoint(pct, v33));
                    EnsureVAxisCovers(v5);
                    EnsureVAxisCovers(v33);
                    PlotModel.InvalidatePlot(true);

                    if (v5 > VStopThresholdMv) lastSafeLevel = level;

                    // The prompt appears at most once. Declining records the cliff level, and
                    // accepting lets the sweep run on with no further prompts.
                    if (v5 <= VStopThresholdMv && !acceptedRisk)
                    {
                        double triggerPct = (level / 255.0) * 100.0;
                        bool proceed = DRADARIO.Plugin.V133.Views.PowerHealthResultDialog.Confirm(
                            "BROWNOUT THRESHOLD CROSSED",
                            "CONTINUE THE TEST?",
                            $"The 5V rail dropped to {v5} mV at " +
                            $"{triggerPct:F1}% brightness — below the " +
                            $"{VStopThresholdMv} mV safety threshold. " +
                            "Continuing may push the wheel into a hard disconnect.",
                            okLabel: "CONTINUE",
                            cancelLabel: "STOP");
                        if (!proceed)
                        {
                            cliffLevel = level;
                            stopReason = $"5V dropped to {v5} mV (≤ {VStopThresholdMv}) — stopped by user";
                            break;
                        }
                        acceptedRisk = true;
                        stopReason = "ramp continued past brownout threshold (user accepted risk)";
                    }

                    // For example, 3800 mV advances by 4 and 3700 mV advances by 1. The loop ends
                    // once the level exceeds 255.
                    var stepSize = v5 > VWarnThresholdMv ? RampStepSizeFast : RampStepSizeSlow;
                    level += stepSize;
                }
            }
            finally
            {
                // The LEDs are turned off however the loop ended, including on an exception.
                // Errors from this write are swallowed so they cannot replace the outcome.
                try
                {
                    if (_device != null && _device.IsConnected)
                        await _device.PaintAllLedsAsync(0, 0, 0, 50);
                }
                catch { }
            }

            // The recommendation is 95 % of the failing level, floored. For example, a cliff at
            // 180 gives level 171 (≈ 67.1 %) against a failure at ≈ 70.6 %.
            int? recommendedLevel = null;
            int? failureLevelForDialog = null;
            if (cliffLevel.HasValue)
            {
                failureLevelForDialog = cliffLevel.Value;
                recommendedLevel = (int)Math.Floor(cliffLevel.Value * 0.95);
            }
            else if (lastSafeLevel > 0)
            {
                // A hard failure is recognised only by matching the texts written into stopReason
                // in the loop, so those texts must keep these substrings. When lastSafeLevel is 0,
                // no recommendation is made.
                bool hardDisconnect = stopReason.IndexOf("disconnect", StringComparison.OrdinalIgnoreCase) >= 0
                                    || stopReason.IndexOf("stopped responding", StringComparison.OrdinalIgnoreCase) >= 0
                                    || stopReason.IndexOf("USB write failed", StringComparison.OrdinalIgnoreCase) >= 0;

                if (hardDisconnect)
                {
                    failureLevelForDialog = lastSafeLevel;
                    recommendedLevel = (int)Math.Floor(lastSafeLevel * 0.95);
                }
            }

            // failureLevelForDialog is set in both branches that set recommendedLevel.
            if (recommendedLevel.HasValue)
            {
                double recPct = (recommendedLevel.Value / 255.0) * 100.0;
                double failPct = (failureLevelForDialog.Value / 255.0) * 100.0;
                MaxBrightnessMessage =
                    $"Recommended maximum brightness: {recPct:F1}% " +
                    $"(brightness level {recommendedLevel.Value} of 255).\n" +
                    $"The 5V rail dropped below {VStopThresholdMv} mV at level {failureLevelForDialog.Value} " +
                    $"({failPct:F1}%). Use this as your LEDs brightness in the Device " +
                    $"section to avoid disconnections and LEDs dimming during load.";

                string titleHeader, headline;
                // The dialog title depends on whether the user stopped at the threshold or the
                // connection failed.
                if (cliffLevel.HasValue)
                {
                    titleHeader = "BROWNOUT DETECTED";
                    headline = $"The 5V rail dropped below {VStopThresholdMv} mV at " +
                               $"{failPct:F1}% brightness.";
                }
                else
                {
                    titleHeader = "CONNECTION LOST";
                    headline = $"The wheel disconnected at {failPct:F1}% brightness.";
                }
                PowerHealthResultDialog.Show(failPct, recPct, VStopThresholdMv,
                                             titleHeader, headline);
            }
            else if (acceptedRisk)
            {
                MaxBrightnessMessage =
                    "Pushed past the 3500 mV safety threshold without a hard disconnect. The wheel is operating outside its expected envelope — running it at full brightness long-term may still risk intermittent dimming or instability even though no disconnect occurred during the test.";
            }
            else if (stopReason.IndexOf("ramp completed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MaxBrightnessMessage = "No cliff detected — the wheel reached full brightness without browning out. Your USB power delivery has plenty of headroom.";
            }

            StatusMessage = stopReason;
        }

        /// <summary>
        /// Paints one colour, waits, and averages the reads with truncating integer division. It
        /// plots the result and the expected value at globalPct, then records that position. It
        /// returns null when the write fails, the device is gone or every read fails.
        /// </summary>
        private async Task<DRADARIODiagnostics> SampleOnceAsync(byte r, byte g, byte b, double globalPct)
        {
            if (_device == null || !await _device.PaintAllLedsAsync(r, g, b, 0)) return null;
            await Task.Delay(RampStepDelayMs);
            if (_device == null || !_device.IsConnected) return null;

            long sumV = 0, sum33 = 0, sumI = 0;
            int ok = 0;
            for (int i = 0; i < RampSamplesPerPoint; i++)
            {
                // _device is re-checked on each read because the disconnect handler may clear it
                // between awaits.
                var d = _device == null ? null : await _device.RefreshDiagnosticsAsync();
                if (d != null)
                {
                    sumV += d.Rail5VMillivolts;
                    sum33 += d.Rail3V3Millivolts;
                    sumI += d.LedsLoadMilliamps;
                    ok++;
                }
                if (i < RampSamplesPerPoint - 1) await Task.Delay(RampSampleIntervalMs);
            }
            if (ok == 0) return null;

            var avg = new DRADARIODiagnostics
            {
                Rail5VMillivolts = (int)(sumV / ok),
                Rail3V3Millivolts = (int)(sum33 / ok),
                LedsLoadMilliamps = (int)(sumI / ok),
            };

            _vSeries.Points.Add(new OxyPlot.DataPoint(globalPct, avg.Rail5VMillivolts));
            _v33Series.Points.Add(new OxyPlot.DataPoint(globalPct, avg.Rail3V3Millivolts));
            // The reference is traced at the same x positions as the measurements, so it is drawn
            // through the sample points.
            double expectedAtThisPct = ExpectedVoltageAt(globalPct);
            _refSeries.Points.Add(new OxyPlot.DataPoint(globalPct, expectedAtThisPct));

            EnsureVAxisCovers(avg.Rail5VMillivolts);
            EnsureVAxisCovers(avg.Rail3V3Millivolts);
            EnsureVAxisCovers((int)expectedAtThisPct);

            PlotModel.InvalidatePlot(true);
            _lastSuccessfulPct = globalPct;
            return avg;
        }

        /// <summary>
        /// Only ever widens the axis; for example, 3300 mV with a minimum of 3440 moves the minimum
        /// to 3240.
        /// </summary>
        private void EnsureVAxisCovers(int valueMv)
        {
            if (valueMv - VAxisPadding < _vAxis.Minimum) _vAxis.Minimum = valueMv - VAxisPadding;
            if (valueMv + VAxisPadding > _vAxis.Maximum) _vAxis.Maximum = valueMv + VAxisPadding;
        }

        /// <summary>
        /// Piecewise linear between the plateaus at 0, 50, 100 and 150; for example, 75 gives 4835
        /// + (4660 − 4835) × 0.5 = 4747.5 mV.
        /// </summary>
        private static double ExpectedVoltageAt(double globalPct)
        {
            if (globalPct <= 0) return VExp_Idle_mV;
            if (globalPct >= 150) return VExp_White_mV;
            if (globalPct <= 50)
            {
                double t = globalPct / 50.0;
                return VExp_Idle_mV + (VExp_Red_mV - VExp_Idle_mV) * t;
            }
            if (globalPct <= 100)
            {
                double t = (globalPct - 50) / 50.0;
                return VExp_Red_mV + (VExp_Yellow_mV - VExp_Red_mV) * t;
            }
            double t2 = (globalPct - 100) / 50.0;
            return VExp_Yellow_mV + (VExp_White_mV - VExp_Yellow_mV) * t2;
        }

        /// <summary>
        /// Marks the run as Critical. It gives a recommendation and shows the dialog only if at
        /// least one ramp point was plotted.
        /// </summary>
        private void AbortWithPowerWarning()
        {
            StatusMessage = "Test aborted — wheel stopped responding. This usually means the USB cable or port can't supply enough current. Try a shorter cable, a different port, or a powered hub.";
            OverallGrade = "Critical";
            OverallMessage = "Wheel disconnected during test — likely insufficient USB power. Check cable, port, or use a powered USB hub.";
            if (_lastSuccessfulPct > 0)
            {
                // The 0–150 ramp position is turned into the sweep's 0–100 scale. Each third adds
                // one channel, so 150 is all three at RampMaxLevel, which the sweep plots at 127 /
                // 255 × 100 ≈ 49.8 %.
                double failPct = _lastSuccessfulPct / 150.0 * RampMaxLevel / 255.0 * 100.0;
                // Not floored; for example, a last position of 120 gives failPct ≈ 39.8 and recPct
                // ≈ 37.8.
                double recPct = failPct * 0.95;
                MaxBrightnessMessage =
                    $"Recommended maximum brightness: {recPct:F1}%. " +
                    $"The wheel disconnected at {failPct:F1}% brightness — " +
                    $"use this as your LEDs brightness in the Device section to avoid disconnections and LEDs dimming during load.";
                PowerHealthResultDialog.Show(
                    failPct: failPct,
                    recommendedPct: recPct,
                    brownoutThresholdMv: VStopThresholdMv,
                    titleHeader: "CONNECTION LOST",
                    headline: $"The wheel disconnected at {failPct:F1}% brightness.");
            }
        }

        /// <summary>
        /// Bands are checked from highest to lowest; for example, 0.87 is Marginal, and anything
        /// below 0.85, including 0, is Critical.
        /// </summary>
        private static (QualityGrade grade, string message) ClassifyQuality(double ratio)
        {
            if (ratio >= 0.95) return (QualityGrade.Excellent, "Excellent");
            if (ratio >= 0.90) return (QualityGrade.Good, "Good");
            if (ratio >= 0.85) return (QualityGrade.Marginal, "Marginal");
            return (QualityGrade.Critical, "Critical");
        }

        /// <summary>
        /// The overall grade is the band of the smallest step ratio, and OverallGrade receives the
        /// band's text rather than the enum.
        /// </summary>
        private void ComputeOverallVerdict()
        {
            if (Steps.Count == 0) { OverallGrade = "—"; OverallMessage = ""; return; }
            double worstRatio = double.MaxValue;
            foreach (var s in Steps) if (s.Ratio < worstRatio) worstRatio = s.Ratio;
            var (g, message) = ClassifyQuality(worstRatio);
            OverallGrade = message;
            OverallMessage = $"Worst step ratio: {worstRatio * 100.0:F1} % " +
                             $"({BandDescription(g)})";
        }

        private static string BandDescription(QualityGrade g)
        {
            switch (g)
            {
                case QualityGrade.Excellent: return "Excellent — full brightness available";
                case QualityGrade.Good: return "Good — minor dimming on bright scenes";
                case QualityGrade.Marginal: return "Marginal — visible dimming on bright scenes";
                case QualityGrade.Critical: return "Critical — likely unusable; check cable / port";
                default: return "";
            }
        }

        /// <summary>
        /// Unsubscribes from the singleton's events, which otherwise keep this instance reachable
        /// from the manager. Repeated calls do nothing.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            HIDDeviceManager.Instance.DeviceConnected -= OnDeviceConnected;
            HIDDeviceManager.Instance.DeviceDisconnected -= OnDeviceDisconnected;
        }
    }
}
