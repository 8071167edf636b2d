/*
 * Holds one step of a power health test for display: LED current, measured and expected
 * millivolts, a ratio and a quality grade, plus preformatted strings for binding.
 */
namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// Step result for power health test display.
    /// </summary>
    public class PowerHealthStepResult
    {
        public string StepName { get; set; }
        public string ColorSwatch { get; set; }
        public int LedCurrentMa { get; set; }
        public int VMeasuredMv { get; set; }
        public int VExpectedMv { get; set; }
        public double Ratio { get; set; }
        public string QualityMessage { get; set; }
        public QualityGrade QualityGrade { get; set; }

        // Display helpers
        public string LedCurrentDisplay => $"{LedCurrentMa} mA";
        public string VMeasuredDisplay => $"{VMeasuredMv} mV";
        public string VExpectedDisplay => $"{VExpectedMv} mV";
        /// <summary>
        /// Ratio is a fraction scaled to a percent with one decimal, so 0.9876 is shown as 98.8 %.
        /// </summary>
        public string RatioDisplay => $"{(Ratio * 100):F1} %";
    }
}
