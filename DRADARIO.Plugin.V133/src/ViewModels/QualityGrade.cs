namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// Grade of one power health step, from the ratio of measured to expected 5 V rail voltage.
    /// </summary>
    public enum QualityGrade
    {
        Excellent,
        Good,
        Marginal,
        Critical
    }
}
