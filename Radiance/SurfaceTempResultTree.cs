/*
 * Selects the requested hours for each point through AnnualHourTree. The non-generic overload
 * passes the values through unchanged.
 */
namespace Radiance;

public static class SurfaceTempResultTree
{
    // One branch per point, one item per requested hour.
    public static double[][] SelectHourBranches(double[][] annualResults, int[] hourIndices)
        => SelectHourBranches(annualResults, hourIndices, static v => v);

    /// <summary>
    /// The project function converts each selected value into the output type.
    /// </summary>
    public static T[][] SelectHourBranches<T>(
        double[][] annualResults,
        int[] hourIndices,
        Func<double, T> project)
        => AnnualHourTree.SelectHourBranches(annualResults, hourIndices, project);
}
