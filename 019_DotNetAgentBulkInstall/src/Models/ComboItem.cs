/*
 * Pairs a display Text with a Value string, both set by the constructor and writable later.
 */
namespace DotNetAgent.BulkInstall.Models
{
    public class ComboItem
    {
        public string Text { get; set; }
        public string Value { get; set; }
        public ComboItem(string text,string value)
        {
            Text = text;
            Value = value;
        }
    }
}
