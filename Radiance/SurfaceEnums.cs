/*
 * Declares two logic-free enumerations: a surface category and a simulation type.
 */
namespace Radiance;

public enum RadiationSurfaceType { Building, Ground, Vegetation, Tree, Sky }

public enum SimulationType { Simulated, Ambient, TemperatureInput, Ignore }
