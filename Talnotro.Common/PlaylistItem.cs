using System.Runtime.Serialization;
using Bribelia.Common;

namespace Talnotro.Common
{
    // An item of the playlist that the server gives; Type, Path and ThumbnailPath are filled from the file manager.
    [DataContract]
    public class PlaylistItem
    {
        [DataMember(Name = "id", IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Name = "fileId", IsRequired = true)]
        public int FileId { get; set; }

        [DataMember(Name = "enabled", IsRequired = true)]
        public bool Enabled { get; set; }

        public FileType Type { get; set; }
        public string Path { get; set; }
        public string ThumbnailPath { get; set; }
    }
}
