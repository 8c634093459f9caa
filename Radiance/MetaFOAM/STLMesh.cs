namespace MetaFOAM;

/// <summary>
/// Indexed triangle mesh: vertices as {x, y, z} and faces as vertex indices.
/// </summary>
public class STLMesh
{
    public List<double[]> Vertices { get; } = new();
    public List<int[]> Faces { get; } = new();
}
