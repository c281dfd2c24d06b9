/*
 * Contract for writing and reading a text file by its filename.
 */
namespace LorroLio.Helpers
{
    public interface ISaveAndLoad
    {
        void SaveText(string filename, string text);
        string LoadText(string filename);
    }
}
