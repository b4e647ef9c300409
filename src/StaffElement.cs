/*
 * Lists the four staff elements: fire, ice, lightning and wind.
 */
namespace OriginsStaffs
{
    public enum StaffElement { Fire, Ice, Lightning, Wind }
}
