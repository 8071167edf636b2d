/*
 * Holds one row of power health results: LED current, measured and expected voltage in millivolts,
 * their ratio and a grade, with read-only display strings for binding.
 */
using DRADARIO.Plugin.V133.HID;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// Per-step result row for the power health sequence.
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

        public string LedCurrentDisplay => $"{LedCurrentMa} mA";
        public string VMeasuredDisplay => $"{VMeasuredMv} mV";
        public string VExpectedDisplay => $"{VExpectedMv} mV";
        /// <summary>
        /// The ratio is shown as a percentage with one decimal, so 0.9734 displays as "97.3 %",
        /// using the current culture's decimal separator.
        /// </summary>
        public string RatioDisplay => $"{Ratio * 100:F1} %";
    }
}
