/*
 * Saves uploaded files into an "uploads" folder under the content root, either all at once from a
 * multipart form or in pieces through a chunked protocol. In the chunked flow, BeginFileUpload
 * creates an empty, uniquely named file in "temp" and returns that name as a handle. UploadChunk
 * appends base64 data to that file, and EndFileUpload either checks the final size and moves the
 * file into "uploads" or deletes it. Calls must run as begin, then chunks in order, then end.
 * ResolveInFolder keeps every handle inside its folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Data.Model;
using System.Linq;
using DateTime = System.DateTime;
using String = System.String;
using Task = System.Threading.Tasks.Task;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    [Route("api/v2/[controller]")]
    [ApiController]
    public class FileController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        private readonly IUserService _userService;

        private readonly IWebHostEnvironment _environment;

        public FileController(IConfiguration configuration, IUserService userService, IWebHostEnvironment environment)
        {
            _configuration = configuration;
            _userService = userService;
            _environment = environment;
        }

        [HttpPost]
        [RequestSizeLimit(long.MaxValue)]
        public async Task<IActionResult> Post()
        {
            var httpRequest = HttpContext.Request;

            // With no files the response is 400; otherwise every file is written and 200 is
            // returned.
            if (httpRequest.Form.Files.Count > 0)
            {
                foreach (var postedFile in httpRequest.Form.Files)
                {
                    string filePath = Path.Combine(_environment.ContentRootPath, "uploads");

                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }

                    await using (var memoryStream = new MemoryStream())
                    {
                        await postedFile.CopyToAsync(memoryStream);

                        // GetFileName drops any directory part of the client name, and
                        // WriteAllBytesAsync overwrites an existing file of the same name.
                        await System.IO.File.WriteAllBytesAsync(Path.Combine(filePath, Path.GetFileName(postedFile.FileName)), memoryStream.ToArray());
                    }
                }

                return Ok();
            }
            
            return BadRequest();

        }

        [HttpGet]
        [Route("BeginFileUpload")]
        public IActionResult BeginFileUpload(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return BadRequest("The fileName that was specified was null.");
            }

            string filePath = Path.Combine(_environment.ContentRootPath, "temp");   

            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }

            // A name ending in a separator, such as "dir/", becomes empty here and is rejected by
            // the next check.
            fileName = Path.GetFileName(fileName);

            if (string.IsNullOrEmpty(fileName))
            {
                return BadRequest("The fileName that was specified was null.");
            }

            // The temp file is named 'fileName [GUID].Ext'.
            string extension = Path.GetExtension(fileName);

            // Example: "report.v2.pdf" gives extension ".pdf" and base "report.v2", so the temp
            // name is "report.v2 <guid>.pdf". A name with no dot keeps its base and gets an empty
            // extension.
            int extensionIndex = fileName.LastIndexOf(".", StringComparison.InvariantCultureIgnoreCase);

            if (extensionIndex >= 0)
            {
                fileName = fileName.Substring(0, extensionIndex);
            }

            string tempFileName = string.Format("{0} {1}{2}", fileName, Guid.NewGuid(), extension);

            // CreateNew throws if the file already exists. The stream is closed at once so that
            // UploadChunk can later open the file for append.
            FileStream createdFile = new FileStream(Path.Combine(filePath, tempFileName), FileMode.CreateNew);

            createdFile.Close();

            // The returned Message is the handle that clients send back as FileHandle or
            // fileHandle.
            return new JsonResult(new JsonBatchResponse { Success = true, Message = tempFileName });
        }

        [HttpPost]
        [Route("UploadChunk")]
        public IActionResult UploadChunk(MediaChunk mediaChunk)
        {
            // A null or empty handle, or one resolving outside "temp", yields null and a 400.
            string filePath = ResolveInFolder(Path.Combine(_environment.ContentRootPath, "temp"), mediaChunk.FileHandle);

            if (filePath == null)
            {
                return BadRequest();
            }

            FileInfo partiallyCreatedFile = new FileInfo(filePath);

            long startAt = Convert.ToInt64(mediaChunk.StartAt);

            if (!partiallyCreatedFile.Exists)
            {
                return NotFound();
            }

            // The offset must equal the bytes already stored, so chunks cannot skip or repeat. For
            // example, a 1024-byte file only accepts StartAt 1024, and a resent chunk at 0 gets
            // 400.
            if (partiallyCreatedFile.Length != startAt)
            {
                return BadRequest();
            }
 
            using (var fileStream = new FileStream(filePath, FileMode.Append))
            {
                // Invalid base64 throws FormatException before anything is written.
                var bytes = Convert.FromBase64String(mediaChunk.Data);

                fileStream.Write(bytes, 0, bytes.Length);

                return new JsonResult(new JsonBatchResponse { Success = true});
            }
        }

        [HttpGet]
        [Route("EndFileUpload")]
        public IActionResult EndFileUpload(String fileHandle, bool quitUpload, long fileSize)
        {
            string tempFilePath = ResolveInFolder(Path.Combine(_environment.ContentRootPath, "temp"), fileHandle);
            // The destination in "uploads" keeps the handle's name, GUID included.
            string uploadFilePath = ResolveInFolder(Path.Combine(_environment.ContentRootPath, "uploads"), fileHandle);

            if (tempFilePath == null || uploadFilePath == null)
            {
                return BadRequest();
            }

            FileInfo fileInfo = new FileInfo(tempFilePath);

            if (!fileInfo.Exists)
            {
                return NotFound();
            }

            if (quitUpload == false)
            {
                // On a size mismatch the temp file is kept and 409 is returned.
                if (fileInfo.Length != fileSize)
                {
                    return Conflict();
                }

                string filePath = Path.Combine(_environment.ContentRootPath, "uploads");

                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                FileInfo destinationFileInfo = new FileInfo(uploadFilePath);

                // MoveTo without overwrite would throw if the destination existed, so any earlier
                // file is removed first.
                if (destinationFileInfo.Exists)
                {
                    destinationFileInfo.Delete();
                }

                fileInfo.MoveTo(destinationFileInfo.FullName);
            }
            else
            {
                // Abandoning skips the size check and discards the partial data.
                fileInfo.Delete();
            }

            return new JsonResult(new JsonBatchResponse { Success = true});
        }

        private static string ResolveInFolder(string folder, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // The trailing separator stops a sibling such as "temp2" from matching "temp". For
            // example, base "/app/temp/" with name "../temp2/x" resolves to "/app/temp2/x" and
            // returns null.
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));

            // The length check rejects names such as "." that resolve to the folder itself.
            return fullPath.StartsWith(basePath, StringComparison.Ordinal) && fullPath.Length > basePath.Length ? fullPath : null;
        }
    }
}
