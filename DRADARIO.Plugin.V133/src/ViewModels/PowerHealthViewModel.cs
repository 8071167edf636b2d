/*
 * Runs a two-phase USB power test on the connected wheel and exposes the results as bindable state
 * for a WPF page and an OxyPlot chart. RunTestAsync paints a colour ramp through SampleOnceAsync,
 * which averages telemetry reads, appends chart points and returns a landmark reading; four
 * landmarks become Steps rows, and ComputeOverallVerdict grades the worst of them. If the user
 * agrees, RunMaxBrightnessAsync sweeps full RGB and converts the level where the 5 V rail sags, or
 * the wheel drops out, into a recommended brightness. Both phases share the series and axis fields
 * and the single _device reference, which device events on HIDDeviceManager keep current. Dispose
 * must run to detach those event handlers.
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
    /// <summary>
    /// View model for the Power Health diagnostics page. Ramps the wheel's
    /// LEDs through idle, red, yellow and white, samples the 5 V and 3.3 V
    /// rail voltages and LED current at each step, and plots the 5 V reading
    /// against the expected voltage for that brightness.
    /// </summary>
    public class PowerHealthViewModel : ViewModelBase
    {
        // Expected 5 V rail per landmark (used for the reference curve drawn on the chart).
        private const int VExp_Idle_mV = 5025;
        /// <summary>
        /// Each landmark expects a further drop from idle: 190 mV to red, 175 mV to yellow and 185
        /// mV to white. ExpectedVoltageAt interpolates between these four anchors to draw the
        /// reference curve.
        /// </summary>
        private const int VExp_Red_mV = 4835;
        private const int VExp_Yellow_mV = 4660;
        private const int VExp_White_mV = 4475;

        // Chart voltage axis range (mV). Expands to fit the actual data
        // when a reading falls outside it.
        private const int VAxisDefaultMin = 3000;
        /// <summary>
        /// 5085 is the idle expectation of 5025 plus the 60 mV padding, so the default range
        /// already leaves room above the highest reference point.
        /// </summary>
        private const int VAxisDefaultMax = 5085;
        /// <summary>
        /// Margin kept between any plotted reading and the axis edge whenever EnsureVAxisCovers
        /// widens the range.
        /// </summary>
        private const int VAxisPadding = 60;

        // Brightness ramp parameters. Levels iterate 0→127 in steps of 2 for
        // a smooth, continuous curve.
        /// <summary>
        /// Serves both as the loop bound and as the byte value for a colour channel at its
        /// landmark. The loops visit 2, 4, …, 126 (63 points), and 127 itself is sampled separately
        /// as the landmark.
        /// </summary>
        private const int RampMaxLevel = 127;
        private const int RampStepSize = 2;
        /// <summary>
        /// Settle time after each paint before telemetry is read. Both phases use it.
        /// </summary>
        private const int RampStepDelayMs = 10;
        /// <summary>
        /// Each chart point is the mean of three reads spaced 5 ms apart. There is a gap only
        /// between reads, so each point waits about 10 ms plus read time.
        /// </summary>
        private const int RampSamplesPerPoint = 3;
        private const int RampSampleIntervalMs = 5;

        // Max-brightness scan: at or below the stop threshold the user is
        // asked whether to continue; below the warning threshold the scan
        // switches to fine steps.
        /// <summary>
        /// A 5 V average at or below this value triggers the continue/stop prompt in the sweep. The
        /// same value is drawn as the horizontal threshold line on the chart.
        /// </summary>
        private const int VStopThresholdMv = 3500;
        private const int VWarnThresholdMv = 3750;
        /// <summary>
        /// While the 5 V average stays above 3750 mV the sweep advances 4 levels per point. At or
        /// below it, the sweep advances 1 level per point to find the crossing precisely.
        /// </summary>
        private const int RampStepSizeFast = 4;
        private const int RampStepSizeSlow = 1;

        /// <summary>
        /// Null whenever no wheel of this concrete type is current. RunTestCommand's CanExecute
        /// reads it, so it also decides whether the Run button is enabled.
        /// </summary>
        private DRADARIOPorsche911CupDevice? _device;
        private bool _disposed;

        private PlotModel? _plotModel;
        private AreaSeries? _vSeries;          // 5 V measured fill (red)
        private AreaSeries? _v33Series;        // 3.3 V measured fill (orange)
        private LineSeries? _iSeries;          // I measured (right axis, grey)
        private AreaSeries? _refSeries;        // V expected reference (hairline)
        /// <summary>
        /// Global ramp percentage of the last sample that succeeded, written by SampleOnceAsync.
        /// AbortWithPowerWarning turns it into a recommendation, and RunTestAsync resets it to 0 so
        /// that a new run never reuses the previous run's value.
        /// </summary>
        private double _lastSuccessfulPct;
        private LinearAxis? _xAxis;
        private LinearAxis? _vAxis;
        private LinearAxis? _iAxis;

        /// <summary>
        /// Backing field for IsRunning. RunTestCommand's CanExecute checks it so that a second run
        /// cannot start while one is in progress.
        /// </summary>
        private bool _isRunning;
        public PlotModel? PlotModel
        {
            get => _plotModel;
            private set => SetProperty(ref _plotModel, value);
        }

        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                // WPF only re-queries CanExecute when prompted. Raising InvalidateRequerySuggested
                // on every real change therefore makes the Run button grey out or re-enable at
                // once.
                if (SetProperty(ref _isRunning, value))
                    CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Controller with all default mouse/keyboard bindings removed, so the
        /// chart cannot be zoomed or panned. Passed into the PlotView via a
        /// XAML binding.
        /// </summary>
        private static PlotController BuildLockedController()
        {
            // UnbindAll strips every default gesture, so mouse and keyboard input cannot zoom or
            // pan away from the axis ranges the code sets.
            var c = new PlotController();
            c.UnbindAll();
            return c;
        }
        // ------------------------------------------------------------------
        // Observable state for the UI
        // ------------------------------------------------------------------

        public ObservableCollection<PowerHealthStepResult> Steps { get; } = new();

        // Single shared controller with no bindings.
        public PlotController PlotController { get; } = BuildLockedController();

        private string _statusMessage = "Ready. Click Run Power Health Test to begin.";
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// "—" is the no-grade sentinel. HasOverall treats it like an empty string, and setting it
        /// hides the overall verdict panel.
        /// </summary>
        private string _overallGrade = "—";
        public string OverallGrade
        {
            get => _overallGrade;
            private set
            {
                // HasOverall is computed from this value, so its change notification must be
                // raised here for bindings to refresh.
                if (SetProperty(ref _overallGrade, value))
                    OnPropertyChanged(nameof(HasOverall));
            }
        }

        private string _overallMessage = "";
        public string OverallMessage
        {
            get => _overallMessage;
            private set => SetProperty(ref _overallMessage, value);
        }

        // Populated when a brightness recommendation is available; empty otherwise.
        // The UI binds visibility via HasMaxBrightness so the bubble
        // only shows when there's something to report.
        private string _maxBrightnessMessage = "";
        public string MaxBrightnessMessage
        {
            get => _maxBrightnessMessage;
            private set
            {
                // Same pattern as OverallGrade. An empty message makes HasMaxBrightness false and
                // collapses the recommendation bubble.
                if (SetProperty(ref _maxBrightnessMessage, value))
                    OnPropertyChanged(nameof(HasMaxBrightness));
            }
        }

        /// <summary>
        /// Computed from the collection. The constructor's CollectionChanged handler raises its
        /// change notification on every Add or Clear.
        /// </summary>
        public bool HasResults => Steps.Count > 0;
        public bool HasOverall => !string.IsNullOrEmpty(_overallGrade) && _overallGrade != "—";
        public bool HasMaxBrightness => !string.IsNullOrEmpty(_maxBrightnessMessage);

        public ICommand RunTestCommand { get; }

        public DRADARIOPluginSettings Settings { get; }

        /// <summary>
        /// Steps wiring and the plot are built first. The device is bound last, once RunTestCommand
        /// exists, so the initial InvalidateRequerySuggested re-queries a command whose predicate
        /// can already see _device.
        /// </summary>
        public PowerHealthViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;

            // Without this handler, bindings to HasResults would never refresh, because it is a
            // computed property with no setter.
            Steps.CollectionChanged += (_, __) => OnPropertyChanged(nameof(HasResults));

            BuildPlotModel();

            // Track device lifecycle so the Run button enables/disables.
            HIDDeviceManager.Instance.DeviceConnected += OnDeviceConnected;
            // The handlers are detached in Dispose. Otherwise the singleton manager would keep
            // this view model reachable and keep invoking it.
            HIDDeviceManager.Instance.DeviceDisconnected += OnDeviceDisconnected;

            // The async lambda returns void to the command. RunTestAsync catches exceptions from
            // its own try block, and CanExecute requires an idle state and a connected wheel.
            RunTestCommand = new RelayCommand(
                async _ => await RunTestAsync(),
                _ => !IsRunning && _device != null && _device.IsConnected);

            // Picks up a wheel that was already connected before this page was created, since no
            // DeviceConnected event will fire for it.
            BindCurrentDevice();
        }

        // ------------------------------------------------------------------
        // Plot model + series construction
        // ------------------------------------------------------------------

        private void BuildPlotModel()
        {
            // Builds the chart once. The later phases only clear and refill the same series, and
            // change axis ranges and titles, rather than replacing the model.
            var pm = new PlotModel
            {
                Background = OxyColors.Undefined,
                PlotAreaBackground = OxyColor.FromRgb(13, 14, 16),
                PlotAreaBorderColor = OxyColors.Transparent,
                TextColor = OxyColor.FromRgb(122, 119, 112),
                // The plot's own legend stays hidden.
                IsLegendVisible = false,
            };

            // X axis = brightness percent across the ramp (0–150).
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

            // Left axis = voltage in mV.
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

            // Right axis — hidden, carries the LED current series.
            _iAxis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Key = "I",
                Minimum = 0,
                IsAxisVisible = false,
                IsZoomEnabled = false,
                IsPanEnabled = false,
            };

            pm.Axes.Add(_xAxis);
            pm.Axes.Add(_vAxis);
            pm.Axes.Add(_iAxis);

            // 3.3 V area — sibling of the 5 V area, orange tint. Added before
            // the 5 V area so the red band is drawn on top of the orange one.
            _v33Series = new AreaSeries
            {
                Title = "3.3V measured",
                Color = OxyColor.FromRgb(0xEF, 0x9F, 0x27),
                Fill = OxyColor.FromArgb(0x38, 0xEF, 0x9F, 0x27),
                StrokeThickness = 1.8,
                InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline,
                YAxisKey = "V",
            };

            _vSeries = new AreaSeries
            {
                Title = "5V measured",
                Color = OxyColor.FromRgb(0xE1, 0x06, 0x00),
                Fill = OxyColor.FromArgb(0x38, 0xE1, 0x06, 0x00),
                StrokeThickness = 2,
                InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline,
                YAxisKey = "V",
            };

            // I as a line — no fill so it doesn't compete with the area.
            _iSeries = new LineSeries
            {
                Title = "LED current",
                Color = OxyColor.FromRgb(196, 193, 184),
                StrokeThickness = 1.2,
                InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline,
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

            // OxyPlot draws series in collection order. The 3.3 V area goes first, then the 5 V
            // area over it, with the reference line last so it stays visible on top.
            pm.Series.Add(_v33Series);
            pm.Series.Add(_vSeries);
            pm.Series.Add(_iSeries);
            pm.Series.Add(_refSeries);

            // Assigning through the property raises the change notification that hands the model
            // to the bound PlotView.
            PlotModel = pm;
        }

        /// <summary>
        /// Restores the 0–150 % ramp layout and the default voltage range. It also undoes any
        /// widening by EnsureVAxisCovers or the max-brightness layout from a previous run.
        /// </summary>
        private void ResetSeriesForRamp()
        {
            _vSeries!.Points.Clear();
            _v33Series!.Points.Clear();
            _iSeries!.Points.Clear();
            _refSeries!.Points.Clear();
            _iSeries.IsVisible = false;
            _iAxis!.IsAxisVisible = false;
            // The x range 0–150 matches globalPct: 0–50 for red, 50–100 for yellow and 100–150 for
            // white.
            _xAxis!.Minimum = 0;
            _xAxis.Maximum = 150;
            _xAxis.Title = "Brightness % (Idle → Red → Yellow → White)";
            _vAxis!.Minimum = VAxisDefaultMin;
            _vAxis.Maximum = VAxisDefaultMax;
            PlotModel!.InvalidatePlot(true);
        }

        /// <summary>
        /// Switches the chart to the 0–100 % sweep layout. Measured points are cleared, and the
        /// reference series is reused to carry only the flat threshold line.
        /// </summary>
        private void ResetSeriesForMaxBright()
        {
            _vSeries!.Points.Clear();
            _v33Series!.Points.Clear();
            _iSeries!.Points.Clear();
            _refSeries!.Points.Clear();

            // Draw a horizontal line across the chart at the 3500 mV stop
            // threshold so the scan shows where the cliff is.
            _refSeries.Points.Add(new DataPoint(0, VStopThresholdMv));
            _refSeries.Points.Add(new DataPoint(100, VStopThresholdMv));

            _iSeries!.IsVisible = false;
            _iAxis!.IsAxisVisible = false;
            _xAxis!.Minimum = 0;
            _xAxis.Maximum = 100;
            _xAxis.Title = "Brightness % (full RGB sweep 0 → 255)";
            // 3440 is the 3500 mV threshold minus the 60 mV padding, so the threshold line sits
            // just above the bottom edge until a lower reading widens the axis.
            _vAxis!.Minimum = 3440;
            _vAxis.Maximum = VAxisDefaultMax;
            PlotModel!.InvalidatePlot(true);
        }

        // ------------------------------------------------------------------
        // Device lifecycle
        // ------------------------------------------------------------------

        private void BindCurrentDevice()
        {
            // The as cast yields null when there is no current device or it is another device
            // type. This disables the Run command instead of throwing.
            _device = HIDDeviceManager.Instance.CurrentDevice as DRADARIOPorsche911CupDevice;
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnDeviceConnected(object? sender, IHIDDevice d)
        {
            // Device events may be raised off the UI thread, so binding is marshalled to the
            // dispatcher. When Application.Current is null, the ?. operator makes this a no-op.
            Application.Current?.Dispatcher.Invoke(BindCurrentDevice);
        }

        private void OnDeviceDisconnected(object? sender, EventArgs e)
        {
            // Clearing _device here also makes the in-test checks of _device == null stop the
            // current ramp at its next settle check.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                _device = null;
                CommandManager.InvalidateRequerySuggested();
            });
        }

        // ------------------------------------------------------------------
        // Test execution
        // ------------------------------------------------------------------

        private async Task RunTestAsync()
        {
            // The guard repeats CanExecute, because the wheel can drop between the button click
            // and this call.
            if (_device == null || !_device.IsConnected) return;
            IsRunning = true;
            // Clearing results at the start also raises HasResults, HasOverall and
            // HasMaxBrightness, so stale panels hide before any hardware traffic begins.
            Steps.Clear();
            OverallGrade = "—";
            OverallMessage = "";
            MaxBrightnessMessage = "";
            _lastSuccessfulPct = 0;

            // Wipe any leftover series from the previous run BEFORE the first
            // yield — otherwise the old curve stays on screen until the first
            // sample arrives.
            ResetSeriesForRamp();

            StatusMessage = "Preparing wheel for test...";
            // Forces a redraw of the now-empty series while still on the UI thread, before the
            // first await.
            PlotModel!.InvalidatePlot(true);

            try
            {
                // Any exception from here through the max-brightness sweep lands in the catch
                // below, which shows the message as the status.
                await _device.SendTabExitButtonConfigAsync();
                // Give the firmware a beat after the button-config packet
                // before our first colour packet arrives.
                await Task.Delay(150);

                // Times only the measurement phase. The elapsed seconds are shown in each status
                // update while the ramps run.
                var measureStart = Stopwatch.StartNew();

                // Red ramp: 0 % → 50 % with R varying, G=B=0
                StatusMessage = "Measuring red ramp...";
                // Idle landmark at global 0 %. Because SampleOnceAsync also records 0 % as the
                // last success, an abort here leaves no recommendation.
                DRADARIODiagnostics? idleAvg = await SampleOnceAsync(0, 0, 0, 0);
                if (idleAvg == null) { AbortWithPowerWarning(); return; }

                // Every sample that returns null aborts the entire run. Returning from inside try
                // still runs the finally block that clears IsRunning.
                for (int level = RampStepSize; level <= RampMaxLevel; level += RampStepSize)
                {
                    // Maps the channel level onto the first third of the x axis. For example,
                    // level 64 gives 64 / 127 × 50 ≈ 25.2 %.
                    double globalPct = ((double)level / RampMaxLevel) * 50.0;
                    StatusMessage = $"Measuring red ramp...   {measureStart.Elapsed.TotalSeconds:F1}s";
                    var d = await SampleOnceAsync((byte)level, 0, 0, globalPct);
                    if (d == null) { AbortWithPowerWarning(); return; }
                }

                // Samples the exact 127 point that the step-2 loop never reaches. Its averaged
                // reading becomes the red landmark row.
                var redAvg = await SampleOnceAsync(RampMaxLevel, 0, 0, 50);
                if (redAvg == null) { AbortWithPowerWarning(); return; }

                // Yellow ramp: 50 % → 100 % with R=max, G varies, B=0
                for (int level = RampStepSize; level <= RampMaxLevel; level += RampStepSize)
                {
                    // Offset by 50 so that yellow continues where red ended. For example, level 64
                    // gives 50 + 25.2 ≈ 75.2 %.
                    double globalPct = 50.0 + ((double)level / RampMaxLevel) * 50.0;
                    StatusMessage = $"Measuring yellow ramp...   {measureStart.Elapsed.TotalSeconds:F1}s";
                    var d = await SampleOnceAsync(RampMaxLevel, (byte)level, 0, globalPct);
                    if (d == null) { AbortWithPowerWarning(); return; }
                }

                // R and G are both at 127 here, so this reading doubles as the end of the yellow
                // ramp and the start of the white ramp.
                var yellowAvg = await SampleOnceAsync(RampMaxLevel, RampMaxLevel, 0, 100);
                if (yellowAvg == null) { AbortWithPowerWarning(); return; }

                // White ramp: 100 % → 150 % with R=G=max, B varies
                for (int level = RampStepSize; level <= RampMaxLevel; level += RampStepSize)
                {
                    // Offset by 100 for the last third. Level 127 would map to exactly 150 %, the
                    // right edge of the x axis.
                    double globalPct = 100.0 + ((double)level / RampMaxLevel) * 50.0;
                    StatusMessage = $"Measuring white ramp...   {measureStart.Elapsed.TotalSeconds:F1}s";
                    var d = await SampleOnceAsync(RampMaxLevel, RampMaxLevel, (byte)level, globalPct);
                    if (d == null) { AbortWithPowerWarning(); return; }
                }

                // Landmark with all three channels at 127. It is compared against the lowest
                // expectation, 4475 mV.
                var whiteAvg = await SampleOnceAsync(RampMaxLevel, RampMaxLevel, RampMaxLevel, 150);
                if (whiteAvg == null) { AbortWithPowerWarning(); return; }

                measureStart.Stop();

                // Clear LEDs
                StatusMessage = "Turning LEDs off...";
                // Darkens the LEDs before the results are shown and before the prompt appears, so
                // the wheel does not stay lit at white.
                if (_device != null) await _device.PaintAllLedsAsync(0, 0, 0, 50);

                // Build the four landmark steps from the averaged samples;
                // the dense ramp only feeds the chart.
                AddStep("Idle (LEDs off)",  "#000000", idleAvg,   VExp_Idle_mV);
                // Only these four averaged readings are graded. The roughly 190 ramp samples feed
                // the chart alone.
                AddStep("Red @ 50%",        "#800000", redAvg,    VExp_Red_mV);
                AddStep("Yellow @ 50%",     "#808000", yellowAvg, VExp_Yellow_mV);
                AddStep("White @ 50%",      "#808080", whiteAvg,  VExp_White_mV);

                // This must run after all four AddStep calls, because it grades the lowest ratio
                // across Steps.
                ComputeOverallVerdict();
                StatusMessage = "Test complete.";
                // Cleared before the prompt so the page reads as finished while the user decides.
                // It is set again below if the sweep runs.
                IsRunning = false;

                // Give the dispatcher a chance to update the UI before the
                // dialog pops.
                await System.Threading.Tasks.Task.Yield();

                // Confirm returns a bool that the code awaits before going on. The sweep runs only
                // when it returns true.
                bool wantsMaxBright = DRADARIO.Plugin.V133.Views.PowerHealthResultDialog.Confirm(
                    eyebrow: "ESTIMATE MAX BRIGHTNESS",
                    headline: "RUN BRIGHTNESS BENCHMARK?",
                    body:     "The test takes around 30 seconds and will turn the LEDs off when complete. It will give you a recommended LEDs brightness for your USB setup.",
                    yesLabel: "YES",
                    noLabel:  "NO");

                if (wantsMaxBright)
                {
                    // Disables the Run button again for the duration of the sweep. The finally
                    // block below clears it whether or not the sweep throws.
                    IsRunning = true;
                    await RunMaxBrightnessAsync();
                }
            }
            catch (Exception ex)
            {
                // Catches failures from both phases. RunMaxBrightnessAsync has no catch of its
                // own, so its exceptions surface here too.
                StatusMessage = $"Test aborted: {ex.Message}";
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Grades one landmark by dividing its 5 V reading by the expected value and adds it as a
        /// table row. The row keeps the raw reading, the expectation and the ratio.
        /// </summary>
        private void AddStep(string name, string swatch, DRADARIODiagnostics d, int vExp)
        {
            int v = d.Rail5VMillivolts;
            // The guard avoids dividing by zero. A ratio of 0 grades as Critical. For example,
            // 4600 / 4835 ≈ 0.951 grades as Excellent.
            double ratio = vExp > 0 ? (double)v / vExp : 0;
            var (grade, msg) = ClassifyQuality(ratio);

            Steps.Add(new PowerHealthStepResult
            {
                StepName = name,
                ColorSwatch = swatch,
                LedCurrentMa = d.LedsLoadMilliamps,
                VMeasuredMv = v,
                VExpectedMv = vExp,
                Ratio = ratio,
                QualityMessage = msg,
                QualityGrade = grade,
            });
        }

        // ------------------------------------------------------------------
        // Max-brightness ramp — full-RGB sweep from (0,0,0) to (255,255,255).
        // Drives R+G+B simultaneously, so it draws far more current than
        // the single-colour ramp. Plotted on a plain 0→100 % brightness axis.
        //
        // Stop conditions:
        //   1. 5 V rail drops to ≤ VStopThresholdMv → the user is asked
        //      whether to stop here or continue past the threshold.
        //   2. Paint or telemetry fails, or the wheel disconnects.
        //   3. Level passes 255 → scan complete.
        // When stopped at the threshold or by a disconnect, 95 % of the
        // failure level is recommended as the safe maximum.
        // ------------------------------------------------------------------

        private async Task RunMaxBrightnessAsync()
        {
            // This is checked again here because the user may have unplugged the wheel while the
            // prompt was open.
            if (_device == null || !_device.IsConnected)
            {
                MaxBrightnessMessage = "Wheel not connected — cannot estimate.";
                return;
            }
            // The disconnect handler nulls _device mid-sweep, so the writes and reads keep this
            // reference and the field is only checked for the disconnect.
            var device = _device;

            // Clears the ramp curves, since the sweep plots on a different x scale and voltage
            // range.
            ResetSeriesForMaxBright();

            // Same preparation and 150 ms pause as the ramp, repeated because this phase starts
            // from a fresh paint sequence.
            await device.SendTabExitButtonConfigAsync();
            await System.Threading.Tasks.Task.Delay(150);

            // Set only when the user chooses Stop at the threshold. It then becomes the failure
            // level for the recommendation.
            int? cliff = null;
            // Track the last brightness level that still measured 5 V above
            // the stop threshold. Used as a fallback safe point if the
            // device disconnects before the threshold is crossed.
            int lastSafeLevel = 0;
            int avgV = 5000;
            // Once true, later readings at or below the threshold no longer prompt the user, so
            // the dialog appears at most once per sweep.
            bool acceptedRisk = false;
            // Overwritten by each exit path. The recommendation logic below matches substrings of
            // it to tell a disconnect apart from a normal finish.
            string stopReason = "ramp completed without crossing the threshold";

            try
            {
                int level = 0;
                // Level is cast to a byte for all three channels. Starting from 0 in steps of 4,
                // the points are 0, 4, …, 252; the next step gives 256 and ends the loop unless
                // fine steps began earlier.
                while (level <= 255)
                {
                    // Push the current full-RGB level and let it settle
                    // before sampling.
                    if (!await device.PaintAllLedsAsync((byte)level, (byte)level, (byte)level, 0))
                    {
                        stopReason = $"USB write failed at level {level}";
                        break;
                    }

                    await System.Threading.Tasks.Task.Delay(RampStepDelayMs);

                    // The wheel can drop during the settle delay. Checking here records a readable
                    // stop reason instead of sending telemetry requests to a dead device.
                    if (_device == null || !_device.IsConnected)
                    {
                        stopReason = $"Wheel disconnected at level {level} (likely brownout)";
                        break;
                    }

                    // 3 telemetry reads averaged — same method as the
                    // base-ramp sampling for consistency.
                    long sumV = 0, sum33 = 0, sumI = 0;
                    int ok = 0;
                    // Only successful reads are counted in ok, so the mean divides by the reads
                    // that answered. With two of three replies, the sum is divided by 2.
                    for (int i = 0; i < RampSamplesPerPoint; i++)
                    {
                        var d = await device.RefreshDiagnosticsAsync();
                        if (d != null) { sumV += d.Rail5VMillivolts; sum33 += d.Rail3V3Millivolts; sumI += d.LedsLoadMilliamps; ok++; }
                        if (i < RampSamplesPerPoint - 1) await System.Threading.Tasks.Task.Delay(RampSampleIntervalMs);
                    }
                    // If every read failed, the level is treated like a disconnect. Its reason
                    // contains "stopped responding", which the fallback below matches.
                    if (ok == 0)
                    {
                        stopReason = $"Wheel stopped responding at level {level} (likely brownout)";
                        break;
                    }
                    // Long division truncates. Reads of 4998, 4999 and 5001 sum to 14998, and
                    // dividing by 3 gives 4999.
                    avgV = (int)(sumV / ok);
                    int avgV33 = (int)(sum33 / ok);

                    // Maps 0–255 onto the 0–100 % axis. For example, level 200 plots at 200 / 255
                    // × 100 ≈ 78.4 %.
                    double pct = level / 255.0 * 100.0;
                    // The zone label uses the same 3750 mV boundary that switches the step size
                    // below.
                    string zone = avgV > VWarnThresholdMv ? "scanning" : "approaching cliff";
                    StatusMessage = $"Maxbright ({zone}): level {level}/255 → V={avgV} mV";

                    _vSeries!.Points.Add(new DataPoint(pct, avgV));
                    _v33Series!.Points.Add(new DataPoint(pct, avgV33));

                    // Keep the voltage axis spanning everything we've seen.
                    EnsureVAxisCovers(avgV);
                    EnsureVAxisCovers(avgV33);
                    PlotModel!.InvalidatePlot(true);

                    // Track highest level still above the stop threshold so
                    // an abrupt disconnect a few iterations later still has
                    // a usable fallback for the recommendation.
                    if (avgV > VStopThresholdMv) lastSafeLevel = level;

                    // Brown-out threshold crossed → pause the ramp and let the
                    // user decide whether to stop here (recommending a
                    // safe brightness) or risk pushing past.
                    if (avgV <= VStopThresholdMv)
                    {
                        // The check sits inside the threshold test, so only the first reading at
                        // or below 3500 mV prompts. Later ones just keep the loop going.
                        if (!acceptedRisk)
                        {
                            double currentPct = level / 255.0 * 100.0;
                            // The loop waits here until Confirm returns. A false result stops the
                            // sweep, and a true result continues past the threshold.
                            bool keepGoing = DRADARIO.Plugin.V133.Views.PowerHealthResultDialog.Confirm(
                                eyebrow: "BROWNOUT THRESHOLD CROSSED",
                                headline: "CONTINUE THE TEST?",
                                body:
                                    $"The 5V rail dropped to {avgV} mV at " +
                                    $"{currentPct:F1}% brightness — below the " +
                                    $"{VStopThresholdMv} mV safety threshold. " +
                                    "Continuing may push the wheel into a hard disconnect.",
                                yesLabel: "CONTINUE",
                                noLabel: "STOP");

                            if (!keepGoing)
                            {
                                // The crossing level becomes the failure point. At 3500 mV or
                                // below, lastSafeLevel was not updated for this level.
                                cliff = level;
                                stopReason = $"5V dropped to {avgV} mV (≤ {VStopThresholdMv}) — stopped by user";
                                break;
                            }
                            // This reason survives only if the sweep later ends normally. A
                            // subsequent disconnect overwrites it, which then routes to the
                            // fallback path.
                            acceptedRisk = true;
                            stopReason = "ramp continued past brownout threshold (user accepted risk)";
                        }
                    }

                    // Adaptive step: coarse steps while the rail is above the
                    // warning threshold, fine steps once it nears the cliff.
                    int step = avgV > VWarnThresholdMv ? RampStepSizeFast : RampStepSizeSlow;
                    // For example, a reading of 3800 mV advances 4 levels, while 3700 mV advances
                    // only 1. The finer spacing pins down the level where the rail crosses 3500
                    // mV.
                    level += step;
                }
            }
            finally
            {
                // Always restore a black frame so the wheel doesn't sit
                // painted white after the ramp ends.
                try
                {
                    // Runs on every exit, including exceptions. Its own failure is swallowed so it
                    // cannot mask the original exception or the recommendation.
                    if (_device != null && _device.IsConnected)
                        await _device.PaintAllLedsAsync(0, 0, 0, 50);
                }
                catch { /* ignore */ }
            }

            // Compute the maximum-safe recommendation. Only possible when
            // we have a cliff (halt path) or a disconnect after at least one
            // safe level (disconnect path).
            int? suggestedLevel = null;
            int? failureLevel = null;
            // Two sources feed the recommendation: the user-stopped crossing, or the last level
            // above threshold before a write failure, a disconnect or lost telemetry.
            if (cliff.HasValue)
            {
                // Halt-path: cliff IS where 5 V fell to the stop threshold,
                // so failure% = the level where it crossed.
                failureLevel = cliff.Value;
                // Backs off 5 % and floors the result. A cliff at level 200 gives floor(190.0) =
                // 190, shown as 74.5 % against a failure at 78.4 %.
                suggestedLevel = (int)Math.Floor(cliff.Value * 0.95);
            }
            else if (lastSafeLevel > 0 && (stopReason.IndexOf("disconnect", StringComparison.OrdinalIgnoreCase) >= 0
                                          || stopReason.IndexOf("stopped responding", StringComparison.OrdinalIgnoreCase) >= 0
                                          || stopReason.IndexOf("USB write failed", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Disconnect-path: fall back on the last brightness level
                // that still measured 5 V above the stop threshold.
                failureLevel = lastSafeLevel;
                // lastSafeLevel must be above 0. If the wheel fails while level 0 is still the
                // only safe point, no recommendation is made. For example, 180 gives floor(171.0)
                // = 171, which is 67.1 %.
                suggestedLevel = (int)Math.Floor(lastSafeLevel * 0.95);
            }

            // Both suggestedLevel and failureLevel are always assigned together, so failureLevel's
            // null-forgiving access below cannot see null.
            if (suggestedLevel.HasValue)
            {
                double safePct = suggestedLevel.Value / 255.0 * 100.0;
                double failurePct = failureLevel!.Value / 255.0 * 100.0;
                MaxBrightnessMessage =
                    $"Recommended maximum brightness: {safePct:F1}% " +
                    $"(brightness level {suggestedLevel.Value} of 255).\n" +
                    $"The 5V rail dropped below {VStopThresholdMv} mV at level {failureLevel.Value} " +
                    $"({failurePct:F1}%). Use this as your LEDs brightness in the Device " +
                    $"section to avoid disconnections and LEDs dimming during load.";

                string eyebrow;
                string line;
                // A user-stopped crossing is labelled as a brownout. Every other recommendation
                // comes from the disconnect fallback.
                if (cliff.HasValue)
                {
                    eyebrow = "BROWNOUT DETECTED";
                    line =
                        $"The 5V rail dropped below {VStopThresholdMv} mV at " +
                        $"{failurePct:F1}% brightness.";
                }
                else
                {
                    eyebrow = "CONNECTION LOST";
                    line = $"The wheel disconnected at {failurePct:F1}% brightness.";
                }

            	Views.PowerHealthResultDialog.Show(
                    ledsBrightnessPct: failurePct,
                    recommendedPct: safePct,
                    rail5VRecommended: VStopThresholdMv,
                    eyebrow: eyebrow,
                    line: line);
            }
            else
            {
                // Either the ramp completed without a recommendation being
                // possible, or the user continued past the threshold.
                if (acceptedRisk)
                {
                    // User pressed Continue past the brownout threshold but
                    // the wheel never actually disconnected. Make it clear
                    // this isn't a healthy result despite no failure popup.
                    MaxBrightnessMessage =
                        "Pushed past the 3500 mV safety threshold " +
                        "without a hard disconnect. The wheel is operating outside its expected envelope — " +
                        "running it at full brightness long-term may still risk intermittent dimming or instability " +
                        "even though no disconnect occurred during the test.";
                }
                else if (stopReason.IndexOf("ramp completed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Reached when the loop runs past 255 without any reading at or below 3500 mV
                    // and no device failure occurs.
                    MaxBrightnessMessage =
                        "No cliff detected — the wheel reached full brightness without browning out. " +
                        "Your USB power delivery has plenty of headroom.";
                }
            }

            // The final status always shows why the sweep ended, even when no recommendation was
            // produced.
            StatusMessage = stopReason;
        }

        // Capture one diagnostic sample: paint the wheel to the given RGB,
        // wait for settle, read back, add a point to every series. Returns
        // null if colour paint or telemetry read fails — caller aborts the
        // whole run in that case.
        private async Task<DRADARIODiagnostics?> SampleOnceAsync(byte r, byte g, byte b, double globalPct)
        {
            // The paint result is checked first. A lost wheel or a false return means no point is
            // plotted, and the caller aborts the whole run.
            if (_device == null || !await _device.PaintAllLedsAsync(r, g, b, 0)) return null;

            await Task.Delay(RampStepDelayMs);

            // The wheel can disconnect during the settle delay. Bail out
            // before poking a dead device so the caller's abort path is
            // taken cleanly instead of throwing.
            if (_device == null || !_device.IsConnected) return null;

            // Average RampSamplesPerPoint readings to smooth out noise.
            long sumV = 0, sum33 = 0, sumI = 0;
            // The same averaging scheme as the sweep, but all three channels are averaged into a
            // new diagnostics object returned to the caller.
            int ok = 0;
            for (int i = 0; i < RampSamplesPerPoint; i++)
            {
                var d = _device == null ? null : await _device.RefreshDiagnosticsAsync();
                if (d != null) { sumV += d.Rail5VMillivolts; sum33 += d.Rail3V3Millivolts; sumI += d.LedsLoadMilliamps; ok++; }
                if (i < RampSamplesPerPoint - 1) await Task.Delay(RampSampleIntervalMs);
            }
            // A null return when no read answered is what routes the caller into
            // AbortWithPowerWarning.
            if (ok == 0) return null;

            // Only the three averaged fields are filled, because AddStep reads just the 5 V rail
            // and LED current from this object.
            var avg = new DRADARIODiagnostics
            {
                Rail5VMillivolts = (int)(sumV / ok),
                Rail3V3Millivolts = (int)(sum33 / ok),
                LedsLoadMilliamps = (int)(sumI / ok),
            };

            // V area (chart shows actual measured millivolts, not a
            // normalised shape — absolute values matter for diagnostics).
            _vSeries!.Points.Add(new DataPoint(globalPct, avg.Rail5VMillivolts));

            // 3.3 V area.
            _v33Series!.Points.Add(new DataPoint(globalPct, avg.Rail3V3Millivolts));

            // Reference line: piecewise-linear through the four expected points (0/50/100/150 %).
            double expectedV = ExpectedVoltageAt(globalPct);
            // The reference point shares the sample's x position, so the measured and expected
            // curves line up point for point.
            _refSeries!.Points.Add(new DataPoint(globalPct, expectedV));

            // Expand the V axis whenever a new point falls outside the
            // currently-visible range so the graph scales with the actual
            // sag as the ramp progresses.
            EnsureVAxisCovers(avg.Rail5VMillivolts);
            EnsureVAxisCovers(avg.Rail3V3Millivolts);
            EnsureVAxisCovers((int)expectedV);

            PlotModel!.InvalidatePlot(true);

            // Updated only after every step above has succeeded, so it always marks a percentage
            // that was actually measured and plotted.
            _lastSuccessfulPct = globalPct;
            return avg;
        }

        private void EnsureVAxisCovers(int valueMv)
        {
            // Widens only, never narrows. A 2900 mV reading moves the minimum to 2840, and a 5100
            // mV reading moves the maximum to 5160.
            if (valueMv - VAxisPadding < _vAxis!.Minimum) _vAxis.Minimum = valueMv - VAxisPadding;
            if (valueMv + VAxisPadding > _vAxis!.Maximum) _vAxis.Maximum = valueMv + VAxisPadding;
        }

        /// <summary>
        /// Piecewise-linear interpolation of the four expected anchors.
        /// Continuous global pct (0–150) spans idle → red → yellow → white;
        /// each 50-pct segment uses its own linear interpolation between
        /// the anchor points.
        /// </summary>
        private static double ExpectedVoltageAt(double globalPct)
        {
            // Values outside 0–150 are clamped to the end anchors, so the curve stays flat beyond
            // the x range.
            if (globalPct <= 0)   return VExp_Idle_mV;
            if (globalPct >= 150) return VExp_White_mV;

            if (globalPct <= 50)
            {
                // For example, at 25 %, t = 0.5, giving 5025 + (4835 − 5025) × 0.5 = 4930 mV.
                double t = globalPct / 50.0;
                return VExp_Idle_mV + (VExp_Red_mV - VExp_Idle_mV) * t;
            }
            if (globalPct <= 100)
            {
                // For example, at 75 %, t = 0.5, giving 4835 − 175 × 0.5 = 4747.5 mV. The caller
                // truncates this to 4747 before widening the axis.
                double t = (globalPct - 50.0) / 50.0;
                return VExp_Red_mV + (VExp_Yellow_mV - VExp_Red_mV) * t;
            }
            double t2 = (globalPct - 100.0) / 50.0;
            return VExp_Yellow_mV + (VExp_White_mV - VExp_Yellow_mV) * t2;
        }

        /// <summary>
        /// Called when any ramp sample returns null. It marks the run Critical and skips the
        /// landmark table entirely.
        /// </summary>
        private void AbortWithPowerWarning()
        {
            StatusMessage =
                "Test aborted — wheel stopped responding. This usually means the USB cable or port " +
                "can't supply enough current. Try a shorter " +
                "cable, a different port, or a powered hub.";
            OverallGrade = "Critical";
            OverallMessage = "Wheel disconnected during test — likely insufficient USB power. Check cable, port, or use a powered USB hub.";

            // If we got at least one bright-colour reading in before the
            // disconnect, surface a usable recommended-brightness so the
            // user still has an actionable next step. Mirrors the same
            // 95 %-of-cliff backoff the max-brightness scan uses.
            if (_lastSuccessfulPct > 0)
            {
                // The 0–150 ramp position is turned into the sweep's 0–100 scale. Each third adds
                // one channel, so 150 is all three at RampMaxLevel, which the sweep plots at 127 /
                // 255 × 100 ≈ 49.8 %. A last success at 40 recommends 12.6 %.
                double failurePct = _lastSuccessfulPct / 150.0 * RampMaxLevel / 255.0 * 100.0;
                double safePct = failurePct * 0.95;
                MaxBrightnessMessage =
                    $"Recommended maximum brightness: {safePct:F1}%. " +
                    $"The wheel disconnected at {failurePct:F1}% brightness — " +
                    $"use this as your LEDs brightness in the Device section to avoid " +
                    $"disconnections and LEDs dimming during load.";

                Views.PowerHealthResultDialog.Show(
                    ledsBrightnessPct: failurePct,
                    recommendedPct: safePct,
                    rail5VRecommended: VStopThresholdMv,
                    eyebrow: "CONNECTION LOST",
                    line: $"The wheel disconnected at {failurePct:F1}% brightness.");
            }
        }

        // ------------------------------------------------------------------
        // Verdict logic
        // ------------------------------------------------------------------

        private static (QualityGrade grade, string msg) ClassifyQuality(double ratio)
        {
            // Lower bounds are inclusive. A ratio of exactly 0.90 is Good, and 0.8499 is Critical.
            if (ratio >= 0.95) return (QualityGrade.Excellent, "Excellent");
            if (ratio >= 0.90) return (QualityGrade.Good, "Good");
            if (ratio >= 0.85) return (QualityGrade.Marginal, "Marginal");
            return (QualityGrade.Critical, "Critical");
        }

        private void ComputeOverallVerdict()
        {
            // Guards the worst-ratio search, which would otherwise leave double.MaxValue and grade
            // it as Excellent.
            if (Steps.Count == 0)
            {
                OverallGrade = "—";
                OverallMessage = "";
                return;
            }

            // Use the worst ratio seen across all steps.
            double worstRatio = double.MaxValue;
            // The grade follows the single lowest ratio. One Critical landmark makes the whole
            // result Critical, even if the other three are Excellent.
            foreach (var s in Steps)
            {
                if (s.Ratio < worstRatio)
                {
                    worstRatio = s.Ratio;
                }
            }
            var (grade, msg) = ClassifyQuality(worstRatio);

            // The short label goes into OverallGrade, so HasOverall becomes true as soon as any
            // grade is set.
            OverallGrade = msg;
            OverallMessage =
                $"Worst step ratio: {worstRatio * 100:F1} % " +
                $"({BandDescription(grade)})";
        }

        /// <summary>
        /// The fallback arm returns an empty string for any enum value not listed, leaving the band
        /// text blank.
        /// </summary>
        private static string BandDescription(QualityGrade g) => g switch
        {
            QualityGrade.Excellent => "Excellent — full brightness available",
            QualityGrade.Good => "Good — minor dimming on bright scenes",
            QualityGrade.Marginal => "Marginal — visible dimming on bright scenes",
            QualityGrade.Critical => "Critical — likely unusable; check cable / port",
            _ => "",
        };

        public override void Dispose()
        {
            // The flag makes repeated Dispose calls no-ops, so the handlers are removed only once.
            if (_disposed) return;
            _disposed = true;
            HIDDeviceManager.Instance.DeviceConnected -= OnDeviceConnected;
            HIDDeviceManager.Instance.DeviceDisconnected -= OnDeviceDisconnected;
        }
    }
}
