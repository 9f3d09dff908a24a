/*
 * One lesson file; mimetype marks videos, filesize counts bytes.
 */
namespace TorraRel.ApiResponses
{
    public class UserResourceContentFile
    {
        public string mimetype { get; set; }

        public string fileurl { get; set; }

        public long filesize { get; set; }
    }
}
