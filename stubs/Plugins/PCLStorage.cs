// Stands in for PCLStorage: folders and files of the app's data folder over System.IO.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PCLStorage
{
    /// <summary>
    /// PCLStorage also has GenerateUniqueName and FailIfExists; this stub has only these two, so
    /// code cannot ask for a unique name or an error when the item exists.
    /// </summary>
    public enum CreationCollisionOption { ReplaceExisting, OpenIfExists }

    public enum FileAccess { Read, ReadAndWrite }

    /// <summary>
    /// The PCLStorage folder also offers GetFileAsync, GetFolderAsync and CheckExistsAsync, and its
    /// calls take a cancellation token; this stub's folder has neither.
    /// </summary>
    public interface IFolder
    {
        string Name { get; }
        string Path { get; }
        Task<IList<IFolder>> GetFoldersAsync();
        Task<IList<IFile>> GetFilesAsync();
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
        Task DeleteAsync();
    }

    /// <summary>
    /// The PCLStorage file also offers MoveAsync and RenameAsync; this stub's file cannot be moved
    /// or renamed.
    /// </summary>
    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<Stream> OpenAsync(FileAccess fileAccess);
        Task DeleteAsync();
    }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        /// <summary>The app's data folder, read at each call (created if missing, as Personal is empty until it exists).</summary>
        public IFolder LocalStorage => new FileSystemFolder(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.Create));

        /// <summary>The file at the path, or null when there is none.</summary>
        public Task<IFile> GetFileFromPathAsync(string path) =>
            Task.FromResult<IFile>(File.Exists(path) ? new FileSystemFile(path) : null);
    }

    class FileSystemFolder : IFolder
    {
        public FileSystemFolder(string path) { Path = path; }
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public Task<IList<IFolder>> GetFoldersAsync() =>
            Task.FromResult<IList<IFolder>>(Directory.GetDirectories(Path).Select(d => (IFolder)new FileSystemFolder(d)).ToList());

        public Task<IList<IFile>> GetFilesAsync() =>
            Task.FromResult<IList<IFile>>(Directory.GetFiles(Path).Select(f => (IFile)new FileSystemFile(f)).ToList());

        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
        {
            var path = System.IO.Path.Combine(Path, desiredName);
            if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new FileSystemFolder(path));
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            var path = System.IO.Path.Combine(Path, desiredName);
            Directory.CreateDirectory(Path);
            if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
                File.WriteAllBytes(path, new byte[0]);
            return Task.FromResult<IFile>(new FileSystemFile(path));
        }

        public Task DeleteAsync()
        {
            Directory.Delete(Path, true);
            return Task.CompletedTask;
        }
    }

    class FileSystemFile : IFile
    {
        public FileSystemFile(string path) { Path = path; }
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public Task<Stream> OpenAsync(FileAccess fileAccess) =>
            Task.FromResult<Stream>(fileAccess == FileAccess.Read
                ? File.OpenRead(Path)
                : new FileStream(Path, FileMode.Open, System.IO.FileAccess.ReadWrite));

        public Task DeleteAsync()
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    public static class FileExtensions
    {
        public static Task<string> ReadAllTextAsync(this IFile file) => File.ReadAllTextAsync(file.Path);

        public static Task WriteAllTextAsync(this IFile file, string contents) => File.WriteAllTextAsync(file.Path, contents);
    }
}
