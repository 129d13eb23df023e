// Stands in for FsLexYacc's runtime (FsLexYacc.Runtime): the lexer's input buffer.
namespace Microsoft.FSharp.Text.Lexing
{
    public sealed class LexBuffer<T>
    {
        private LexBuffer(T[] buffer)
        {
            Buffer = buffer;
        }

        public T[] Buffer { get; }

        // Where the next token's scan starts; the lexer moves it past each token it reads.
        public int BufferScanStart { get; set; }

        public static LexBuffer<char> FromChars(char[] chars) => new LexBuffer<char>(chars);
    }
}
