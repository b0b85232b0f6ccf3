namespace Sentinel.Core.PerformanceTest;

/// <summary>Student's t distribution (standard form), through MathNet.Numerics.</summary>
internal static class StudentT
{
    /// <summary>The value below which the given probability of the distribution lies.</summary>
    public static double Quantile(double probability, double degreesOfFreedom)
        => MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, degreesOfFreedom, probability);
}
