/*
 * One entry of a label: position, size limits in label units and its text.
 */
namespace Domain.Shared
{
    public class LabelPosition
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int MaxWidth { get; set; }
        public int MaxHeight { get; set; }
        public string Value { get; set; }
    }
}
