// Stand-in for Microsoft.Xna.Framework.Storage, the console's storage device, which MonoGame does
// not have. Only the members the game calls. The device is a folder under the user's local
// application data; the selector completes at once with it; a container is a sub-folder of it.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Microsoft.Xna.Framework.Storage
{
    internal class CompletedResult : IAsyncResult
    {
        public CompletedResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }
        public string ContainerName;
    }

    public sealed class StorageDevice
    {
        private readonly string _folder;

        private StorageDevice(string folder)
        {
            _folder = folder;
        }

        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            CompletedResult result = new CompletedResult(state);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        /// <summary>
        /// The result argument is not read and a device is always returned, while XNA gives null
        /// when the selector is closed without a choice.
        /// </summary>
        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return new StorageDevice(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create), "StackStorage"));
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            CompletedResult result = new CompletedResult(state) { ContainerName = displayName };
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            string folder = Path.Combine(_folder, ((CompletedResult)result).ContainerName);
            Directory.CreateDirectory(folder);
            return new StorageContainer(folder);
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private readonly string _folder;

        internal StorageContainer(string folder)
        {
            _folder = folder;
        }

        public Stream OpenFile(string file, FileMode fileMode)
        {
            return File.Open(Path.Combine(_folder, file), fileMode);
        }

        public string[] GetFileNames()
        {
            return Directory.GetFiles(_folder).Select(Path.GetFileName).ToArray();
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(_folder, file));
        }

        /// <summary>
        /// Empty here, since files go straight to the folder; XNA commits a container's changes to
        /// the device on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
