/*
 * Describes how YOLO pose label rows map onto COCO: how many keypoints every row has, whether each
 * point carries a visibility value, and which YOLO class index stands for which COCO category.
 * Newtonsoft.Json fills it from a metadata file, and an explicit JSON null can replace the lists
 * the constructors create. For that reason EnsureCollections should run before any code reads
 * Keypoints or Skeleton. Validate should run before the two map builders, because ToDictionary
 * throws on the same duplicate keys that Validate reports with clearer messages.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace YOLOmarker
{
    /// <summary>
    /// Maps one YOLO class index to one COCO category.
    /// </summary>
    public sealed class YoloPoseCategoryMeta
    {
        [JsonProperty("yolo_class_index")]
        public int YoloClassIndex { get; set; }

        [JsonProperty("coco_category_id")]
        public int CocoCategoryId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("supercategory")]
        public string Supercategory { get; set; }

        [JsonProperty("keypoints")]
        public List<string> Keypoints { get; set; }

        [JsonProperty("skeleton")]
        public List<List<int>> Skeleton { get; set; }

        /// <summary>
        /// With empty lists in place, a category whose keypoint fields are omitted reads as having
        /// none; an explicit null still overwrites them, and EnsureCollections repairs that.
        /// </summary>
        public YoloPoseCategoryMeta()
        {
            Keypoints = new List<string>();
            Skeleton = new List<List<int>>();
        }
    }

    /// <summary>
    /// Project metadata for YOLO pose &lt;-&gt; COCO conversion: the keypoint layout of every label
    /// row and the class index to category id mapping.
    /// </summary>
    public sealed class YoloPoseProjectMeta
    {
        /// <summary>
        /// One value for the whole project, so rows of every class carry the same number of
        /// keypoints.
        /// </summary>
        [JsonProperty("keypoint_count")]
        public int KeypointCount { get; set; }

        /// <summary>
        /// When true each keypoint in a row is an x, y, visibility triplet; when false it is only
        /// the x, y pair.
        /// </summary>
        [JsonProperty("has_visibility")]
        public bool HasVisibility { get; set; }

        [JsonProperty("categories")]
        public List<YoloPoseCategoryMeta> Categories { get; set; }

        public YoloPoseProjectMeta()
        {
            Categories = new List<YoloPoseCategoryMeta>();
        }

        public void EnsureCollections()
        {
            if (Categories == null)
                Categories = new List<YoloPoseCategoryMeta>();

            foreach (YoloPoseCategoryMeta c in Categories)
            {
                // Null entries are passed over here and left for Validate to reject.
                if (c == null)
                    continue;

                if (c.Keypoints == null)
                    c.Keypoints = new List<string>();

                if (c.Skeleton == null)
                    c.Skeleton = new List<List<int>>();
            }
        }

        public void Validate()
        {
            // Zero is accepted and means box-only rows.
            if (KeypointCount < 0)
                throw new InvalidDataException("keypoint_count must be >= 0.");

            HashSet<int> classIndexes = new HashSet<int>();
            HashSet<int> categoryIds = new HashSet<int>();

            // Both sets fill in list order, so the error names the later entry that repeats a
            // value, e.g. class indexes 0, 0 fail on the second.
            for (int i = 0; i < Categories.Count; i++)
            {
                YoloPoseCategoryMeta c = Categories[i];
                if (c == null)
                    throw new InvalidDataException("Category meta at index " + i.ToString(CultureInfo.InvariantCulture) + " is null.");

                if (!classIndexes.Add(c.YoloClassIndex))
                    throw new InvalidDataException("Duplicate yolo_class_index=" + c.YoloClassIndex.ToString(CultureInfo.InvariantCulture));

                if (!categoryIds.Add(c.CocoCategoryId))
                    throw new InvalidDataException("Duplicate coco_category_id=" + c.CocoCategoryId.ToString(CultureInfo.InvariantCulture));
            }
        }

        public Dictionary<int, YoloPoseCategoryMeta> BuildYoloClassIndexToMetaMap()
        {
            // Throws on a null entry or a duplicate key, so call it only after Validate has
            // passed.
            return Categories.ToDictionary(x => x.YoloClassIndex);
        }

        public Dictionary<int, YoloPoseCategoryMeta> BuildCocoCategoryIdToMetaMap()
        {
            return Categories.ToDictionary(x => x.CocoCategoryId);
        }
    }
}
