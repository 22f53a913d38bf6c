/*
 * Pairs a display text with a value; ToString returns Text so list controls show it.
 */
namespace Common
{
    public class ComboboxItem
    {
        public string Text { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
