/*
 * Plain data classes that Newtonsoft.Json maps one-to-one onto the sections of a COCO annotation
 * file: info, licenses, categories, images and annotations. Each JsonProperty attribute fixes the
 * snake_case key that is read and written, so renaming a C# property does not change the file
 * format. Annotations refer to images and categories only through ImageId and CategoryId, and
 * nothing in these classes checks that those ids exist.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace YOLOmarker
{
    public sealed class CocoInfo
    {
        /// <summary>
        /// Kept as a string, so a quoted year in a file round-trips unchanged.
        /// </summary>
        [JsonProperty("year")]
        public string Year { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("contributor")]
        public string Contributor { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("date_created")]
        public string DateCreated { get; set; }
    }

    public sealed class CocoLicense
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public sealed class CocoCategory
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("supercategory")]
        public string Supercategory { get; set; }

        // Box-only categories carry neither keypoints nor skeleton in the JSON.
        [JsonProperty("keypoints", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Keypoints { get; set; }

        /// <summary>
        /// Each inner list links two keypoint indexes, e.g. [0, 1] joins the first and second
        /// keypoints.
        /// </summary>
        [JsonProperty("skeleton", NullValueHandling = NullValueHandling.Ignore)]
        public List<List<int>> Skeleton { get; set; }
    }

    public sealed class CocoImage
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Nullable so that an image may carry no license reference at all.
        /// </summary>
        [JsonProperty("license")]
        public int? License { get; set; }

        [JsonProperty("file_name")]
        public string FileName { get; set; }

        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }

        [JsonProperty("date_captured")]
        public string DateCaptured { get; set; }
    }

    public sealed class CocoAnnotation
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("image_id")]
        public int ImageId { get; set; }

        [JsonProperty("category_id")]
        public int CategoryId { get; set; }

        /// <summary>
        /// Four pixel values x, y, width, height, with x, y the top-left corner; the tests turn a
        /// YOLO centre of 320 and width 128 into x 256.
        /// </summary>
        [JsonProperty("bbox")]
        public List<double> BBox { get; set; }

        [JsonProperty("area")]
        public double Area { get; set; }

        /// <summary>
        /// Elements are untyped, so Newtonsoft keeps whatever JSON shapes they hold as tokens.
        /// </summary>
        [JsonProperty("segmentation")]
        public List<object> Segmentation { get; set; }

        [JsonProperty("iscrowd")]
        public int IsCrowd { get; set; }

        // Box-only annotations carry neither keypoints nor num_keypoints in the JSON.
        [JsonProperty("keypoints", NullValueHandling = NullValueHandling.Ignore)]
        public List<double> Keypoints { get; set; }

        /// <summary>
        /// Count of triplets with non-zero visibility, e.g. 2 for visibilities 2, 0, 1.
        /// </summary>
        [JsonProperty("num_keypoints", NullValueHandling = NullValueHandling.Ignore)]
        public int? NumKeypoints { get; set; }
    }
}
