/*
 * Wraps one public, mutable string field set by its constructor.
 */
namespace BrareVia
{
    internal sealed class FixedText
    {
        public string Value;

        public FixedText(string v)
        {
            Value = v;
        }
    }
}
