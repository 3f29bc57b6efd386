/*
 * The base of transcript entries, each carrying an integer Id.
 */
using System.Diagnostics.CodeAnalysis;

namespace RhinoSketchingTool
{
    internal abstract class ChatEntry
    {
        protected ChatEntry()
        {
        }

        public int Id;
    }
}
