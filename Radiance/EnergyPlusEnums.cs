/*
 * Declares value-only enumerations for surface, boundary, exposure, roughness, fenestration and
 * EsoType choices; members take integers from zero in declaration order.
 */
namespace Radiance;

public enum EpSurfaceType { Wall, Floor, Roof, Ceiling }

public enum EpBoundaryCondition { Outdoors, Surface, Ground, Adiabatic }

public enum EpSunExposure { SunExposed, NoSun }

public enum EpWindExposure { WindExposed, NoWind }

public enum EpRoughness { VerySmooth, Smooth, MediumSmooth, MediumRough, Rough, VeryRough }

public enum EpFenSurfaceType { Window, Door, GlassDoor }

public enum EsoType { Zone, Face, Facility, Environment }
