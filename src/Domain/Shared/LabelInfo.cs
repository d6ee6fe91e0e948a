/*
 * Label layout read from JSON: one font, bold and rotation setting for the whole label, plus its
 * positioned entries.
 */
namespace Domain.Shared
{
    public class LabelInfo
    {
        public string FontName { get; set; }
        public float FontSize { get; set; }
        public bool IsFontBold { get; set; }
        public bool IsRotate { get; set; }
        public List<LabelPosition> LabelInfos { get; set; }
    }
}
