/*
 * Supplies skater photos, looking first in an optional disk cache and otherwise asking the results
 * API for the skater's photo reference and downloading it. Cached files sit in CacheFolder, named
 * after the skater id with a .png extension; with no folder set, nothing is read from or written
 * to disk. GetSkaterImagePath returns a file path, so it only yields a value when caching works,
 * while GetSkaterImage returns the decoded image even when saving it fails. Failures end in null
 * rather than an exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using RestSharp;
using FenraTor.API.Client;

namespace FenraTor.API.Service
{
    public class SkaterPhotoService
    {
        private readonly IResultApiClient _apiClient;
        private readonly RestClient _client;
        public string CacheFolder { get; set; }
        private bool _hasCacheFolder => !string.IsNullOrEmpty(CacheFolder);

        public SkaterPhotoService(IResultApiClient apiClient)
        {
            _client = new RestClient();
            _apiClient = apiClient;
        }

        /// <summary>
        /// A cache hit returns at once. Otherwise the download is saved and the saved path
        /// returned, or null comes back if no folder is set or the save failed.
        /// </summary>
        public async Task<string?> GetSkaterImagePath(int skaterApiId)
        {
            var path = ImageExist(skaterApiId);
            if (path != null)
                return path;

            var image = await GetSkaterImageFromWeb(skaterApiId);
            if (image == null)
                return null;
            
            return SaveImage(image, skaterApiId);
        }

        public async Task<Image?> GetSkaterImage(int skaterApiId)
        {
            var path = ImageExist(skaterApiId);
            if (path != null)
                return await Image.LoadAsync(path);


            var image = await GetSkaterImageFromWeb(skaterApiId);
            if (image != null)
                SaveImage(image, skaterApiId);
            return image;
        }

        private string? SaveImage(Image image, int skaterId)
        {
            if (!_hasCacheFolder)
                return null;

            var path = Path.Combine(CacheFolder!, $"{skaterId}.png");
            try
            {
                // The .png extension lets ImageSharp pick the encoder; any write error yields
                // null.
                image.Save(path);
                return path;
            }
            catch(Exception)
            {
                return null;
            }
        }

        private string? ImageExist(int skaterApiId)
        {
            if (!_hasCacheFolder)
                return null;

            var path = Path.Combine(CacheFolder!, $"{skaterApiId}.png");
            return File.Exists(path) ? path : null;
        }

        private async Task<Image?> GetSkaterImageFromWeb(int skaterApiId)
        {
            try
            {
                var skater = await _apiClient.SkaterDetailEndPointAsync(skaterApiId);
                // A missing skater or an empty Photo stops here, before any download.
                if (skater is null || string.IsNullOrEmpty(skater.Photo)) 
                    return null;
                
                var request = new RestRequest(skater.Photo);
                // DownloadData is synchronous and blocks the calling thread. The bytes are then
                // decoded, and any network or format error is caught below as null.
                var photoBytes = _client.DownloadData(request);
                using (var ms = new MemoryStream(photoBytes))
                {
                    return await Image.LoadAsync(ms);
                }
            }
            catch(Exception)
            {
                return null;
            }
        }
    }
}
