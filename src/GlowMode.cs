/*
 * Declares the GlowMode enum with values Destination and ThisPortal.
 */
namespace SmartPortalColors
{
    public enum GlowMode { Destination, ThisPortal }
}
