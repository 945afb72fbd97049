/*
 * gRPC service that reports configuration values, answers greeting calls, and moves files in and
 * out of the calibration directory. Image capture is a two-call sequence guarded by _isImagerInUse
 * under lock(this). AcquireImage claims the flag, runs SFC.Instance.Imager.Acquire and replies
 * with metadata only. FetchImage then streams the Imager's last image and releases the flag. The
 * flag is also released when acquisition fails, and a claim older than 90 seconds is overridden
 * with a warning so an abandoned fetch cannot block the imager forever.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using NLog;
using OBNELIN.ScanfieldCalibrator.Configuration;
using OBNELIN.ScanfieldCalibrator.Rpc;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    public class SfcServer : SfcService.SfcServiceBase
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read and written only inside lock(this), together with _imagerInUseSince.
        /// </summary>
        private bool _isImagerInUse = false;
        private DateTime _imagerInUseSince;

        // Expose serial number
        public override Task<SerialNumberReply> GetSerialNumber(Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
        {
            return Task.Run(() =>
            {
                return new SerialNumberReply
                {
                    Name = SFCConfig.Instance.ImagerConfig.SerialNumber,
                };
            });
        }

        /// <summary>
        /// 90 * 1000 = 90000 ms, or 90 seconds.
        /// </summary>
        private const int _maxImagerUseTimeMs = 90 * 1000;

        public override Task<HelloReply> SayHello(HelloRequest request, ServerCallContext context)
        {
            return Task.Run(() =>
            {

                if (string.IsNullOrEmpty(request.Name))
                {
                    // Thrown inside Task.Run, this faults the returned task, so the call fails
                    // instead of replying.
                    throw new ArgumentException("Name must not be null or empty");
                }

                return new HelloReply
                {
                    Message = "Welcome Mr./Mrs. " + request.Name,
                };
            });
        }

        public override async Task SayHellos(HelloRequest request, IServerStreamWriter<HelloReply> responseStream, ServerCallContext context)
        {
            // Sends five replies one second apart, so the stream lasts about five seconds.
            for (int idx = 0; idx < 5; idx++)
            {
                await responseStream.WriteAsync(new HelloReply
                {
                    Message = $"Wait a sec, Mr./Mrs. {request.Name}...(#{idx})",
                });

                await Task.Delay(1000);
            }
        }

        private static string BuildFilename(FileInfoMessage.Types.LocationType location, string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException("Filename must not be NULL or blank");
            }

            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("Filename must not be NULL or empty");
            }

            // Must not use absolute or relative path filenames (i.e. must not begin with, dot, slash or backslash)
            if (filename[0] == '.' || filename[0] == '/' || filename[0] == '\\')
            {
                throw new ArgumentException("Illegal filename '" + filename + "': must not be absolute or relative path");
            }

            string pathname;
            // only Calibration is supported
            if (location == FileInfoMessage.Types.LocationType.Calibration)
            {
                pathname = Path.Combine("/home/sfc", "Calibration", filename);
            }
            else
            {
                throw new NotSupportedException($"Unknown file location '{location}'");
            }

            // Must not leave the location's directory (e.g. by "sub/../../file")
            string baseDirectory = Path.GetFullPath(Path.Combine("/home/sfc", "Calibration")) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(pathname).StartsWith(baseDirectory, StringComparison.Ordinal))
            {
                throw new ArgumentException("Illegal filename '" + filename + "': must not be absolute or relative path");
            }

            // Returns the combined path, not the resolved one. So "a/../b" comes back as
            // "/home/sfc/Calibration/a/../b".
            return pathname;
        }

        public override async Task DownloadFile(FileInfoMessage request, IServerStreamWriter<BinaryMessage> responseStream, ServerCallContext context)
        {
            var filename = BuildFilename(request.Location, request.Filename);

            // The file is streamed in chunks of up to 40 KiB, with a shorter last chunk. An empty
            // file sends no messages, and a missing file throws from FileMode.Open.
            byte[] buffer = new byte[40 * 1024];
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    await responseStream.WriteAsync(new BinaryMessage
                    {
                        Data = ByteString.CopyFrom(buffer, 0, bytesRead),
                    });
                }
            }
        }

        /// <summary>
        /// Each FileInfo message closes any open file and creates or truncates the named one. Each
        /// Payload message after it is appended to that file, and messages of any other kind are
        /// ignored. Status 0 is returned whenever the stream ends without an exception.
        /// </summary>
        public override Task<UploadFileReply> UploadFile(IAsyncStreamReader<UploadFileRequest> requestStream, ServerCallContext context)
        {
            return Task.Run(async () =>
            {
                FileStream fs = null;
                try
                {
                    while (await requestStream.MoveNext())
                    {
                        UploadFileRequest request = requestStream.Current;
                        if (request.DataCase == UploadFileRequest.DataOneofCase.FileInfo)
                        {
                            var filename = BuildFilename(request.FileInfo.Location, request.FileInfo.Filename);
                            fs?.Dispose();
                            fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                        }
                        else if (request.DataCase == UploadFileRequest.DataOneofCase.Payload)
                        {
                            request.Payload.Data.WriteTo(fs);
                        }
                    }
                }
                finally
                {
                    fs?.Dispose();
                }

                return new UploadFileReply
                {
                    Status = 0,
                };
            });
        }

        public override Task<ScanAreaReply> GetScanArea(Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
        {
            return Task.Run(() =>
            {
                return new ScanAreaReply
                {
                    SizeX = SFCConfig.Instance.ImagerConfig.SizeX,
                    SizeY = SFCConfig.Instance.ImagerConfig.SizeY,
                };
            });
        }

        // Mutex for imager activation -> determines if imager is available
        public override Task<AcqReply> AcquireImage(AcqRequest request, ServerCallContext context)
        {
            // The check and the claim happen synchronously under the lock, before Task.Run, so two
            // overlapping calls cannot both claim the imager. Example: a claim made 30 s ago
            // rejects the call, while one made 100 s ago only logs and is overridden.
            lock (this)
            {
                if (_isImagerInUse)
                {
                    int imagerInUseForMs = (int)DateTime.Now.Subtract(_imagerInUseSince).TotalMilliseconds;
                    if (imagerInUseForMs < _maxImagerUseTimeMs)
                    {
                        throw new InvalidOperationException($"The imager is already acquiring an image.");
                    }
                    else
                    {
                        _logger.Warn($"Expected the imager to have been released. However, it is still in use after {imagerInUseForMs}ms, which exceeds the maximum duration of {_maxImagerUseTimeMs}ms");
                    }
                }

                // Remember start time and raise mutex
                _imagerInUseSince = DateTime.Now;
                _isImagerInUse = true;
            }

            return Task.Run(() =>
            {
                var config = SFC.Instance.Imager.AcquisitionConfig;
                config.Dpi = request.Dpi;
                config.StartX = request.StartX;
                config.StartY = request.StartY;
                config.SizeX = request.SizeX;
                config.SizeY = request.SizeY;
                config.Illumination = request.Illumination;
                config.ExposureTime = request.ExposureTime;
                // Any pixel type other than Count8 requests a color image.
                config.ColorImage = (request.BitsPerPixel != AcqRequest.Types.PixelType.Count8);

                try
                {
                    SFC.Instance.Imager.Acquire();
                }
                catch
                {
                    // Release mutex: a failed acquisition leaves no image to fetch
                    lock (this)
                    {
                        _isImagerInUse = false;
                    }
                    throw;
                }

                // After a successful Acquire the flag stays set until FetchImage runs.
                var metadata = SFC.Instance.Imager.LastMetadata;
                int pixelFormat = (int)SFC.Instance.Imager.LastImage.PixelFormat;

                var reply = new AcqReply
                {
                    Metadata = new MetadataMessage
                    {
                        Width = SFC.Instance.Imager.LastImage.Width,
                        Height = SFC.Instance.Imager.LastImage.Height,
                        PixelFormat = pixelFormat,
                        DpiX = metadata.DpiX,
                        DpiY = metadata.DpiY,
                        PositionX = metadata.PositionX,
                        PositionY = metadata.PositionY,
                        Author = metadata.Author,
                        Source = metadata.Source,
                        Comment = metadata.Comment,
                    },
                };
                // Protobuf repeated fields have no setter in C#, so the temperatures are added to
                // the existing collection.
                reply.Metadata.Temperatures.AddRange(metadata.Temperatures);
                return reply;
            });
        }

        /// <summary>
        /// Sends one message per image row, each Width * BytesPerPixel bytes long. For example, a
        /// 24-bit image 100 pixels wide gives 300-byte messages. The flag is released in finally
        /// whether streaming succeeds or not, including when no AcquireImage came first.
        /// </summary>
        public override async Task FetchImage(Google.Protobuf.WellKnownTypes.Empty request, IServerStreamWriter<BinaryMessage> responseStream, ServerCallContext context)
        {
            try
            {
                var bitmap = SFC.Instance.Imager.LastImage;
                int length = bitmap.Width * bitmap.BytesPerPixel;
                int idx = 0;
                var message = new BinaryMessage();
                for (int line = 0; line < bitmap.Height; line++)
                {
                    // CopyFrom copies the row, so reusing one message object is fine once
                    // WriteAsync has been awaited.
                    message.Data = ByteString.CopyFrom(bitmap.Data, idx, length);
                    await responseStream.WriteAsync(message);
                    idx += length;
                }
            }
            finally
            {
                // Release mutex
                lock (this)
                {
                    _isImagerInUse = false;
                }
            }
        }
    }
}
