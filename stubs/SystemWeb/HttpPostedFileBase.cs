// Stand-in for the System.Web assembly of the .NET Framework, written for this project: only what the
// project's code calls.
using System.IO;
using Microsoft.AspNetCore.Http;

namespace System.Web
{
    /// <summary>A file uploaded with a request, over an ASP.NET Core IFormFile.</summary>
    public class HttpPostedFileBase
    {
        private readonly IFormFile _file;

        public HttpPostedFileBase(IFormFile file)
        {
            _file = file ?? throw new ArgumentNullException(nameof(file));
        }

        public virtual int ContentLength
        {
            get { return (int)_file.Length; }
        }

        public virtual string FileName
        {
            get { return _file.FileName; }
        }

        public virtual void SaveAs(string filename)
        {
            using (var stream = File.Create(filename))
            {
                _file.CopyTo(stream);
            }
        }
    }
}
