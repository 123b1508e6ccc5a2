/*
 * Plain value type holding a rectangle's four edge coordinates.
 */
namespace CaldeRel
{
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
