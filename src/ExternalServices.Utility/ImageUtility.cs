/*
 * Turns base64 image strings of the form "data:image/png;base64,..." into resized bitmaps and
 * writes images to timestamped files. GetImageType reads the type between the first "/" and the
 * ";base64," marker, ProcessImage decodes the data after that marker and scales it to the card
 * layout size, and WriteImageToFile saves an image using a format chosen from the type text. Each
 * public method starts with IsSuccess true, logs any exception and sets IsSuccess false without an
 * error code, so callers must check IsSuccess before using Data.
 */
using ExternalServices.Model.Device;
using ExternalServices.Model.Responses;
using NLog;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ExternalServices.Utility
{
    public static class ImageUtility
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string START_IDENTIFIER = ";base64,";

        public static DataResponse<string> GetImageType(string inputImageString)
        {
            Logger.Info("About to get the image type.");

            DataResponse<string> response = new DataResponse<string>
            {
                IsSuccess = true
            };

            try
            {
                // For "data:image/png;base64,AAA", "/" is at index 10 so startIndex is 11, and the
                // marker is at 14 so the count is 3, giving "png"; a missing marker makes the
                // count negative, so Substring throws and the catch reports failure.
                int startIndex = inputImageString.IndexOf("/") + 1;
                int charCountToCopy = inputImageString.IndexOf(START_IDENTIFIER) - startIndex;
                string imageType = inputImageString.Substring(startIndex, charCountToCopy);

                Logger.Info($"Image type is: {imageType}");
                response.Data = imageType;
            }
            catch (Exception ex)
            {
                Logger.Info($"Exception: Failed to get the image type with error message: {ex.Message}");
                response.IsSuccess = false;
            }

            return response;
        }

        public static DataResponse<Bitmap> ProcessImage(string inputImageString, CardLayoutDetails cardLayoutDetails)
        {
            Logger.Info("About to process the image.");

            DataResponse<Bitmap> response = new DataResponse<Bitmap>
            {
                IsSuccess = true
            };

            try
            {
                // Decoding starts just after the marker; if the marker is missing, IndexOf returns
                // -1 and decoding starts at index 7 of the whole string.
                int startIndex = inputImageString.IndexOf(START_IDENTIFIER) + START_IDENTIFIER.Length;
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(inputImageString.Substring(startIndex))))
                {
                    // The source image and stream are disposed once the resize is done, while the
                    // returned Bitmap is a new object that the caller must dispose.
                    using (Image image = Image.FromStream(ms))
                    {
                        // Width and height come from the layout as text, so non-numeric values
                        // throw here and end up as a failed response.
                        int width = int.Parse(cardLayoutDetails.ImageWidth);
                        int height = int.Parse(cardLayoutDetails.ImageHeight);

                        Bitmap resizedImage = ResizeImage(image, width, height);
                        response.Data = resizedImage;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"Exception: Image processing failed with error message: {ex.Message}");
                response.IsSuccess = false;
            }

            return response;
        }

        public static DataResponse<string> WriteImageToFile(Image image, string imageType, string outputFilePath)
        {
            DataResponse<string> response = new DataResponse<string>
            {
                IsSuccess = true
            };

            try
            {
                // outputFilePath is treated as a directory; CreateDirectory creates any missing
                // folders and leaves an existing one as it is.
                DirectoryInfo tempOutputDirectory = Directory.CreateDirectory(outputFilePath);

                // The file name uses local time in Unix milliseconds, giving for example
                // "tempImage<millis>.png".
                long millis = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                string imagePath = Path.Combine(tempOutputDirectory.FullName, $"tempImage{millis}.{imageType}");
                // An unsupported type throws here before anything is written, so no file is
                // created.
                ImageFormat imageFormat = GetImageFormat(imageType);

                image.Save(imagePath, imageFormat);

                response.Data = imagePath;
            }
            catch (Exception ex)
            {
                Logger.Info($"Exception: failed to write image to file with error message: {ex.Message}");
                response.IsSuccess = false;
            }

            return response;
        }

        /// <summary>
        /// Stretches the whole source into an exact width by height canvas without keeping the
        /// aspect ratio; zero or negative sizes make the Bitmap constructor throw.
        /// </summary>
        private static Bitmap ResizeImage(Image image, int width, int height)
        {
            Rectangle destinationRectangle = new Rectangle(0, 0, width, height);
            Bitmap destinationImage = new Bitmap(width, height);

            // Copies the source DPI so the resized bitmap keeps the same resolution metadata.
            destinationImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics graphics = Graphics.FromImage(destinationImage))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (ImageAttributes wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors edge pixels when bicubic sampling reaches past the
                    // border, which keeps faint halos from forming along the edges.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destinationRectangle, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destinationImage;
        }

        private static ImageFormat GetImageFormat(string extension)
        {
            if(string.IsNullOrEmpty(extension))
            {
                throw new ArgumentException("Blank file extension");
            }

            // Matching ignores case, so "JPG" and "jpeg" both give Jpeg, while a type with a
            // leading dot such as ".png" falls through to the default and throws.
            switch(extension.ToLower())
            {
                case "bmp":
                    return ImageFormat.Bmp;
                case "gif":
                    return ImageFormat.Gif;
                case "ico":
                    return ImageFormat.Icon;
                case "jpg":
                case "jpeg":
                    return ImageFormat.Jpeg;
                case "png":
                    return ImageFormat.Png;
                case "tif":
                case "tiff":
                    return ImageFormat.Tiff;
                case "wmf":
                    return ImageFormat.Wmf;
                default:
                    throw new ArgumentException("Invalid file extension");
            }
        }
    }
}
