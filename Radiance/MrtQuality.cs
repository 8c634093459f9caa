/*
 * Declares one enumeration of six named levels, numbered zero through five.
 */
namespace Radiance;

public enum MrtQuality { Draft, Fast, Standard, Accurate, High, Reference }
