/*
 * Stand-in for the Map Preview mod (it can't be had here): GeneratePreview runs DoThreadWork on a
 * thread of its own, which fills a row of terrain rolled by Rand.
 */
using System.Text;
using System.Threading;
using Verse;

namespace MapPreview
{
    public class MapPreviewGenerator
    {
        private string preview;

        public string GeneratePreview(int size)
        {
            var thread = new Thread(() => DoThreadWork(size));
            thread.Start();
            thread.Join();
            return preview;
        }

        private void DoThreadWork(int size)
        {
            preview = GenerateContentsIntoPreview(size);
        }

        private static string GenerateContentsIntoPreview(int size)
        {
            var builder = new StringBuilder();
            for (int cell = 0; cell < size; cell++)
            {
                builder.Append(Rand.Value < 0.3f ? '#' : '.');
            }
            return builder.ToString();
        }
    }
}
