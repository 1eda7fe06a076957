/*
 * Finds Word templates and images for printing. It looks first in the event's Template folder,
 * then in the app-data Template folder, and last in resources embedded in this assembly. The
 * constructor creates the template, image, Result and Startlist folders where they are missing and
 * stores their full paths, which every lookup method then uses. ExportTemplatesToDirectory writes
 * the embedded .docx templates out as files and leaves files that already exist alone.
 */
using GemBox.Document;
using FenraTor.Infrastructure.Interfaces;
using System;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Windows;

namespace FenraTor.Printing.Services
{
    public class PrintService
    {
        public string EventTemplatePath { get; }
        public string AppTemplatePath { get; }

        public string AppTemplateImagePath { get; }
        public string EventTemplateImagePath { get; }

        public PrintService(IFenraTorContext appContext)
        {
            // CreateDirectory also creates missing parents and returns the existing directory when
            // it is already there, so constructing the service again does no harm.
            AppTemplatePath = AppTemplatePath = Directory.CreateDirectory(Path.Combine(appContext.AppDataFolder, "Template")).FullName;
            AppTemplateImagePath = Directory.CreateDirectory(Path.Combine(AppTemplatePath, "Images")).FullName;

            var eventDirectory = Directory.CreateDirectory(appContext.EventFolder);

            EventPath = eventDirectory.FullName;
            ResultPath = eventDirectory.CreateSubdirectory("Result").FullName;
            StartlistPath = eventDirectory.CreateSubdirectory("Startlist").FullName;
            EventTemplatePath = eventDirectory.CreateSubdirectory("Template").FullName;
            EventTemplateImagePath = Directory.CreateDirectory(Path.Combine(EventTemplatePath, "Images")).FullName;
        }

        public string StartlistPath { get; set; }
        public string ResultPath { get; set; }
        public string EventPath { get; set; }

        /// <summary>
        /// An event template overrides an app-wide one with the same file name, and both override
        /// the embedded resource FenraTor.Printing.Templates.&lt;fileName&gt;. When none of the
        /// three exists, it throws FileNotFoundException, which BaseDocumentGenerator catches.
        /// </summary>
        public DocumentModel GetDocumentTemplate(string fileName)
        {
            foreach (var path in new[] { EventTemplatePath, AppTemplatePath })
            {
                var templatePath = Path.Combine(path, fileName);
                if (File.Exists(templatePath))
                {
                    // Loads as .docx whatever the file's extension is.
                    return DocumentModel.Load(templatePath, LoadOptions.DocxDefault);
                }
            }

            using var stream = Assembly.GetExecutingAssembly()
                                     .GetManifestResourceStream("FenraTor.Printing.Templates." + fileName);

            if (stream is not null)
            {
                return DocumentModel.Load(stream, LoadOptions.DocxDefault);
            }

            throw new FileNotFoundException($"Resource with name '{fileName}' not found!");
        }
        /// <summary>
        /// Checks only the two template folders, never the embedded resources.
        /// </summary>
        public bool CustomDocumentExist(string fileName)
        {
            foreach (var path in new[] { EventTemplatePath, AppTemplatePath })
            {
                var templatePath = Path.Combine(path, fileName);
                if (File.Exists(templatePath))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With resourceOnly set, the folders are skipped and only the embedded image under
        /// FenraTor.Printing.Resources.Images is tried. Returns null when no such resource exists.
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public Stream GetPictureStream(string fileName, bool resourceOnly = false)
        {
            if (!resourceOnly)
            {
                foreach (var path in new[] { EventTemplateImagePath, AppTemplateImagePath })
                {
                    var imagePath = Path.Combine(path, fileName);
                    if (File.Exists(imagePath))
                    {
                        return File.OpenRead(imagePath);
                    }
                }
            }

            return Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream($"FenraTor.Printing.Resources.Images.{fileName}");
        }

        /// <summary>
        /// Loads a WPF pack URI resource. Any failure, such as a malformed URI or a missing
        /// resource, gives null instead of an exception.
        /// </summary>
        public Stream GetResourceStream(string resourcePath)
        {
            try
            {
                // Check that the scheme has been registered.
                _ = PackUriHelper.UriSchemePack;

                var streamResourceInfo = Application.GetResourceStream(new Uri(resourcePath));

                return streamResourceInfo?.Stream;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies each embedded resource whose lower-cased name ends in docx into directoryPath.
        /// The template namespace prefix is stripped to form the file name.
        /// </summary>
        public void ExportTemplatesToDirectory(string directoryPath)
        {
            foreach (var resource in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (resource.ToLower().EndsWith("docx"))
                {
                    var originalFileName = resource.Replace("FenraTor.Printing.Templates.", "");
                    var printFileName = Path.Combine(directoryPath, originalFileName);

                    if (File.Exists(printFileName))
                    {
                        continue;
                    }

                    var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                    resourceStream.Seek(0, SeekOrigin.Begin);

                    var writeStream = File.OpenWrite(printFileName);
                    resourceStream.CopyTo(writeStream);

                    writeStream.Close();
                }
            }
        }
    }
}
