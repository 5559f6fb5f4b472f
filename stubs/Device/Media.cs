// Stand-in for Plugin.Media: the phone's camera, as the pages call it. NuGet serves no build of
// it for this machine. The camera "takes" the image file that the console phone or a test put in
// front of it; with none it answers as a user who cancelled.
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static Camera Current { get; } = new Camera();
    }

    public class Camera
    {
        public bool IsCameraAvailable { get; set; } = true;
        public bool IsTakePhotoSupported { get; set; } = true;

        /// <summary>
        /// The image file that the next photo shows; null: the user cancels the camera.
        /// </summary>
        public string NextPhoto { get; set; }

        /// <summary>
        /// Stores a copy of the image in a temporary folder, under the options' Directory.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            if (NextPhoto == null)
                return Task.FromResult<MediaFile>(null);
            string folder = Path.Combine(Path.GetTempPath(), "camera", options.Directory ?? "");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Path.GetRandomFileName() + Path.GetExtension(NextPhoto));
            File.Copy(NextPhoto, path);
            return Task.FromResult(new MediaFile(path, options.SaveToAlbum ? path : null));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        MaxWidthHeight
    }

    public enum CameraDevice
    {
        Front
    }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public bool SaveToAlbum { get; set; }
        public int CompressionQuality { get; set; }
        public int CustomPhotoSize { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
        public CameraDevice DefaultCamera { get; set; }
    }

    public class MediaFile
    {
        readonly string path;

        public MediaFile(string path, string albumPath)
        {
            this.path = path;
            AlbumPath = albumPath;
        }

        public string AlbumPath { get; }

        public Stream GetStream()
        {
            return File.OpenRead(path);
        }
    }
}
