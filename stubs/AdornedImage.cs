// Stand-in for Fei.Imaging.AdornedImage and its metadata, of an image library of the maker's that can't be had:
// an image with its context string and metadata, with the members that src/ calls.
namespace Fei.Imaging
{
    /// <summary>
    /// Metadata attached to an image, kept in its serialized form.
    /// </summary>
    public class Metadata
    {
        string serialized = string.Empty;

        public Metadata Clone()
        {
            return new Metadata { serialized = serialized };
        }

        public string Serialize()
        {
            return serialized;
        }
    }

    /// <summary>
    /// Image with its context and metadata.
    /// </summary>
    public class AdornedImage
    {
        public AdornedImage(RawImage image)
        {
            Image = image;
            ContextAsString = string.Empty;
            Metadata = new Metadata();
        }

        public RawImage Image { get; set; }

        public string ContextAsString { get; set; }

        public Metadata Metadata { get; set; }
    }
}
