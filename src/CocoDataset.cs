/*
 * Holds a COCO keypoint dataset as plain lists that Newtonsoft.Json maps to the standard JSON
 * keys, and converts between it and YOLO pose label text. Import runs label files through
 * FromYoloPose, which turns normalized center boxes and keypoints into absolute pixels, and
 * FromYoloPoseFolder merges one single-image result per image into one dataset with running image
 * and annotation ids. Export works per image through ToYoloPose, which maps category ids to class
 * indices through a YoloPoseProjectMeta that is either passed in or built from this dataset's
 * category order. NormalizeForRoboflow fills defaults, recomputes derived fields and then calls
 * ValidateBasic. Save and both import paths run it, so data that fails those checks is neither
 * written nor returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace YOLOmarker
{
    /// <summary>
    /// COCO keypoints dataset with Roboflow-compatible structure.
    ///
    /// Notes:
    /// - Export classes.txt, labelmap.txt and data.yaml from the project categories.
    /// - Important difference vs YOLO:
    ///     YOLO POSE:
    ///         class x_center y_center width height (kp1_x kp1_y kp1_v ...)
    ///     COCO:
    ///         bbox = [x, y, width, height] with absolute image pixels
    ///         keypoints = [x1,y1,v1,...] in absolute image pixels
    ///
    /// Licenses:
    /// - images added without an explicit license reference license id 1
    /// - images without a license get the first license when normalized
    /// </summary>
    public sealed class CocoDataset
    {
        /// <summary>
        /// Serialized under the COCO key "info"; the constructor and EnsureCollections fill it with
        /// CreateDefaultInfo when it is absent.
        /// </summary>
        [JsonProperty("info")]
        public CocoInfo Info { get; set; }

        /// <summary>
        /// License list that image License values point into by Id; NormalizeForRoboflow adds one
        /// entry when this is empty, so there is always a first Id to give to images.
        /// </summary>
        [JsonProperty("licenses")]
        public List<CocoLicense> Licenses { get; set; }

        /// <summary>
        /// Category ids must be unique, which ValidateBasic checks, and every annotation must
        /// reference one of them.
        /// </summary>
        [JsonProperty("categories")]
        public List<CocoCategory> Categories { get; set; }

        /// <summary>
        /// Image ids must be unique and sizes positive; annotations link to images by id, not by
        /// position in this list.
        /// </summary>
        [JsonProperty("images")]
        public List<CocoImage> Images { get; set; }

        /// <summary>
        /// Each annotation links to an image and a category by id; its bbox holds absolute pixels
        /// as [x, y, width, height].
        /// </summary>
        [JsonProperty("annotations")]
        public List<CocoAnnotation> Annotations { get; set; }

        /// <summary>
        /// A new dataset starts with default info, one license with Id 1 (the value AddImage uses
        /// by default) and empty lists. The import paths clear images, categories and annotations
        /// but keep this license.
        /// </summary>
        public CocoDataset()
        {
            Info = CreateDefaultInfo("Exported from YOLOmarker", "");
            Licenses = new List<CocoLicense>
            {
                new CocoLicense
                {
                    Id = 1,
                    Url = "https://creativecommons.org/licenses/by/4.0/",
                    Name = "CC BY 4.0"
                }
            };
            Categories = new List<CocoCategory>();
            Images = new List<CocoImage>();
            Annotations = new List<CocoAnnotation>();
        }

        public static CocoDataset Load(string jsonPath)
        {
            if (string.IsNullOrWhiteSpace(jsonPath))
                throw new ArgumentException("jsonPath is null or empty.", nameof(jsonPath));

            string text = File.ReadAllText(jsonPath, Encoding.UTF8);

            // Replace makes each list found in the JSON take the place of the list the constructor
            // created; under the default handling the deserializer adds the file's items to the
            // existing lists, so the default license would stay beside the file's licenses.
            CocoDataset ds = JsonConvert.DeserializeObject<CocoDataset>(text, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            // The deserializer returns null for a JSON null literal, which is turned into an
            // exception here rather than handed back to the caller.
            if (ds == null)
                throw new InvalidDataException("Failed to deserialize COCO dataset.");

            // Loading only fills in missing collections and does not validate. The file's
            // "licenses" array replaces the default license; a missing one keeps the default, and
            // a null one stays empty until NormalizeForRoboflow adds the default license.
            ds.EnsureCollections();
            return ds;
        }

        public void Save(string jsonPath, bool pretty = true)
        {
            if (string.IsNullOrWhiteSpace(jsonPath))
                throw new ArgumentException("jsonPath is null or empty.", nameof(jsonPath));

            // Normalization changes this instance in place before serializing: it fills defaults
            // and overwrites area and num_keypoints. If it throws, the file is never opened, so an
            // invalid dataset leaves any existing file untouched.
            NormalizeForRoboflow();

            string json = JsonConvert.SerializeObject(this, pretty ? Formatting.Indented : Formatting.None);
            File.WriteAllText(jsonPath, json, Encoding.UTF8);
        }

        /// <summary>
        /// Export classes.txt, labelmap.txt and data.yaml from the project metadata.
        /// Class names are ordered by YoloPoseCategoryMeta.YoloClassIndex.
        /// </summary>
        public void WriteRoboflowLabelMapFiles(string folder, YoloPoseProjectMeta meta)
        {
            // Names come from the metadata, not from this dataset's Categories. After ordering by
            // class index they are trimmed, blanks are dropped and repeats removed, so a written
            // position equals YoloClassIndex only when indices run from 0 without gaps, blank
            // names or repeated names; e.g. indices 0, 1, 2 named cat, blank, dog put dog at
            // position 1.
            List<string> names = meta.Categories
                .OrderBy(x => x.YoloClassIndex)
                .Select(x => x.Name.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList();

            // classes.txt and labelmap.txt get identical content, one name per line with no
            // trailing newline.
            string txt = string.Join(Environment.NewLine, names);

            File.WriteAllText(Path.Combine(folder, "classes.txt"), txt, Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, "labelmap.txt"), txt, Encoding.UTF8);

            // For names person and dog the result is a names: header, the lines "  0: person" and
            // "  1: dog", then "nc: 2".
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("names:");
            for (int i = 0; i < names.Count; i++)
                sb.AppendLine("  " + i + ": " + names[i]);
            sb.AppendLine("nc: " + names.Count);

            File.WriteAllText(Path.Combine(folder, "data.yaml"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Only null members are replaced; existing lists are kept with their contents. Load,
        /// normalization, validation, metadata building and the folder export call this first, so a
        /// dataset read from JSON with missing keys does not fail on null lists.
        /// </summary>
        public void EnsureCollections()
        {
            if (Info == null)
                Info = CreateDefaultInfo("Exported from YOLOmarker", "");

            if (Licenses == null)
                Licenses = new List<CocoLicense>();

            if (Categories == null)
                Categories = new List<CocoCategory>();

            if (Images == null)
                Images = new List<CocoImage>();

            if (Annotations == null)
                Annotations = new List<CocoAnnotation>();
        }

        public void NormalizeForRoboflow()
        {
            // Fields are repaired first and ValidateBasic runs last, so the duplicate-id and
            // reference checks see the final lists. Each check throws InvalidDataException at the
            // first bad entry, and entries before it have already been modified.
            EnsureCollections();

            // Licenses: ensure at least one valid license exists.
            if (Licenses.Count == 0)
            {
                Licenses.Add(new CocoLicense
                {
                    Id = 1,
                    Url = "https://creativecommons.org/licenses/by/4.0/",
                    Name = "CC BY 4.0"
                });
            }

            if (Info == null)
                Info = CreateDefaultInfo("Exported from YOLOmarker", "");

            // Categories
            for (int i = 0; i < Categories.Count; i++)
            {
                CocoCategory cat = Categories[i];
                if (cat == null)
                    throw new InvalidDataException("Category at index " + i.ToString(CultureInfo.InvariantCulture) + " is null.");

                if (string.IsNullOrWhiteSpace(cat.Name))
                    throw new InvalidDataException("Category id=" + cat.Id.ToString(CultureInfo.InvariantCulture) + " has empty name.");

                // A blank supercategory becomes "none", the same default AddCategory and
                // AddKeypointCategory use.
                if (string.IsNullOrWhiteSpace(cat.Supercategory))
                    cat.Supercategory = "none";

                // Empty keypoint and skeleton lists are stored as null rather than empty, which is
                // also the shape a plain detection category has.
                if (cat.Keypoints != null && cat.Keypoints.Count == 0)
                    cat.Keypoints = null;

                if (cat.Skeleton != null && cat.Skeleton.Count == 0)
                    cat.Skeleton = null;
            }

            // Images
            for (int i = 0; i < Images.Count; i++)
            {
                CocoImage img = Images[i];
                if (img == null)
                    throw new InvalidDataException("Image at index " + i.ToString(CultureInfo.InvariantCulture) + " is null.");

                // Sizes are checked here as well as in ValidateBasic because export divides every
                // coordinate by them.
                if (img.Width <= 0 || img.Height <= 0)
                    throw new InvalidDataException("Image id=" + img.Id.ToString(CultureInfo.InvariantCulture) + " must have width/height > 0.");

                // Images without a license reference get the first license.
                if (!img.License.HasValue)
                {
                    if (Licenses.Count > 0)
                        img.License = Licenses[0].Id;
                }

                // A missing capture date is set to the current UTC time; the K specifier appends Z
                // because the value is UTC.
                if (string.IsNullOrWhiteSpace(img.DateCaptured))
                    img.DateCaptured = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);
            }

            // Annotations
            for (int i = 0; i < Annotations.Count; i++)
            {
                CocoAnnotation ann = Annotations[i];
                if (ann == null)
                    throw new InvalidDataException("Annotation at index " + i.ToString(CultureInfo.InvariantCulture) + " is null.");

                // The bbox must hold exactly four numbers. Area is then always overwritten as
                // width times height with negative sides counted as 0, e.g. [10, 20, 30, 40] gives
                // 1200 and a width of -5 gives 0.
                if (ann.BBox == null || ann.BBox.Count != 4)
                    throw new InvalidDataException("Annotation id=" + ann.Id.ToString(CultureInfo.InvariantCulture) + " must contain bbox [x,y,width,height].");

                // Ensure area exists and is positive when possible.
                ann.Area = Math.Max(0.0, ann.BBox[2]) * Math.Max(0.0, ann.BBox[3]);

                // A null segmentation becomes an empty list, the same value the Add methods create
                // for every annotation.
                if (ann.Segmentation == null)
                    ann.Segmentation = new List<object>();

                // num_keypoints counts triplets whose v is above 0, e.g. [10,20,2, 0,0,0, 30,40,1]
                // gives 2. A null or empty list sets both keypoints and num_keypoints to null.
                if (ann.Keypoints != null && ann.Keypoints.Count > 0)
                {
                    // A count that is not a multiple of three cannot be split into x, y, v
                    // triplets and is rejected.
                    if (ann.Keypoints.Count % 3 != 0)
                        throw new InvalidDataException("Annotation id=" + ann.Id.ToString(CultureInfo.InvariantCulture) + " keypoints must be x,y,v triplets.");

                    int visibleCount = 0;
                    // j starts at 2 and steps by 3, so only the v value of each triplet is read.
                    for (int j = 2; j < ann.Keypoints.Count; j += 3)
                    {
                        if (ann.Keypoints[j] > 0)
                            visibleCount++;
                    }
                    ann.NumKeypoints = visibleCount;
                }
                else
                {
                    ann.Keypoints = null;
                    ann.NumKeypoints = null;
                }
            }

            ValidateBasic();
        }

        /// <summary>
        /// Appends without looking for an existing id; a duplicate shows up later as an exception
        /// from ValidateBasic. The added object is returned so callers can change it in place.
        /// </summary>
        public CocoCategory AddCategory(int id, string name, string supercategory)
        {
            CocoCategory cat = new CocoCategory
            {
                Id = id,
                Name = name,
                Supercategory = string.IsNullOrWhiteSpace(supercategory) ? "none" : supercategory
            };

            Categories.Add(cat);
            return cat;
        }

        /// <summary>
        /// Keypoint names are copied into a new list; null gives an empty list, which
        /// NormalizeForRoboflow later turns into null. Each edge becomes a two-item list, and an
        /// edge that is null or not of length 2 throws before Categories.Add, so a failed call
        /// leaves Categories unchanged.
        /// </summary>
        public CocoCategory AddKeypointCategory(
            int id,
            string name,
            string supercategory,
            IEnumerable<string> keypoints,
            IEnumerable<int[]> skeleton)
        {
            CocoCategory cat = new CocoCategory
            {
                Id = id,
                Name = name,
                Supercategory = string.IsNullOrWhiteSpace(supercategory) ? "none" : supercategory,
                Keypoints = keypoints != null ? keypoints.ToList() : new List<string>(),
                Skeleton = new List<List<int>>()
            };

            if (skeleton != null)
            {
                foreach (int[] edge in skeleton)
                {
                    if (edge == null || edge.Length != 2)
                        throw new ArgumentException("Each skeleton edge must contain exactly 2 indices.", nameof(skeleton));

                    cat.Skeleton.Add(new List<int> { edge[0], edge[1] });
                }
            }

            Categories.Add(cat);
            return cat;
        }

        /// <summary>
        /// The default license 1 matches the license the constructor creates; passing null leaves
        /// it empty until NormalizeForRoboflow assigns the first license. Id and size are not
        /// checked here; ValidateBasic rejects duplicate ids and non-positive sizes.
        /// </summary>
        public CocoImage AddImage(int id, string fileName, int width, int height, int? license = 1)
        {
            CocoImage img = new CocoImage
            {
                Id = id,
                FileName = fileName,
                Width = width,
                Height = height,
                License = license,
                DateCaptured = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture)
            };

            Images.Add(img);
            return img;
        }

        /// <summary>
        /// Coordinates are absolute pixels with x, y at the top-left corner. Keypoints and
        /// num_keypoints are not assigned. Area is width times height with negative sides counted
        /// as 0, e.g. width 50 and height 20 give 1000.
        /// </summary>
        public CocoAnnotation AddBoxAnnotation(
            int id,
            int imageId,
            int categoryId,
            double x,
            double y,
            double width,
            double height)
        {
            CocoAnnotation ann = new CocoAnnotation
            {
                Id = id,
                ImageId = imageId,
                CategoryId = categoryId,
                BBox = new List<double> { x, y, width, height },
                Area = Math.Max(0.0, width) * Math.Max(0.0, height),
                Segmentation = new List<object>(),
                IsCrowd = 0
            };

            Annotations.Add(ann);
            return ann;
        }

        /// <summary>
        /// Add COCO keypoint annotation from ABSOLUTE image coordinates.
        /// keypoints format: x1,y1,v1,x2,y2,v2,...
        /// </summary>
        public CocoAnnotation AddKeypointAnnotation(
            int id,
            int imageId,
            int categoryId,
            double x,
            double y,
            double width,
            double height,
            IEnumerable<double> keypoints)
        {
            // A null sequence counts as no keypoints. The sequence is turned into a list once, so
            // the triplet check, the visible count and the stored list all use the same values.
            List<double> kps = keypoints != null ? keypoints.ToList() : new List<double>();
            if (kps.Count % 3 != 0)
                throw new ArgumentException("Keypoints must be x,y,v triplets.", nameof(keypoints));

            // Counts triplets with v above 0, e.g. v values 2, 0 and 1 give 2.
            int visibleCount = 0;
            for (int i = 2; i < kps.Count; i += 3)
            {
                if (kps[i] > 0)
                    visibleCount++;
            }

            // An empty list is stored as null with num_keypoints null, the same shape
            // NormalizeForRoboflow gives annotations without keypoints.
            CocoAnnotation ann = new CocoAnnotation
            {
                Id = id,
                ImageId = imageId,
                CategoryId = categoryId,
                BBox = new List<double> { x, y, width, height },
                Area = Math.Max(0.0, width) * Math.Max(0.0, height),
                Segmentation = new List<object>(),
                IsCrowd = 0,
                Keypoints = kps.Count > 0 ? kps : null,
                NumKeypoints = kps.Count > 0 ? visibleCount : (int?)null
            };

            Annotations.Add(ann);
            return ann;
        }

        /// <summary>
        /// Linear scan; returns null when no image has the id and the first match when ids repeat.
        /// </summary>
        public CocoImage FindImageById(int imageId)
        {
            return Images.FirstOrDefault(x => x.Id == imageId);
        }

        /// <summary>
        /// Linear scan with the same rules: null when absent, first match on repeated ids.
        /// </summary>
        public CocoCategory FindCategoryById(int categoryId)
        {
            return Categories.FirstOrDefault(x => x.Id == categoryId);
        }

        /// <summary>
        /// Returns a new list in Annotations order, empty when nothing matches; ToYoloPose writes
        /// its rows in this order.
        /// </summary>
        public List<CocoAnnotation> FindAnnotationsByImageId(int imageId)
        {
            return Annotations.Where(x => x.ImageId == imageId).ToList();
        }

        /// <summary>
        /// Images and categories are fully checked before any annotation, so their id sets are
        /// complete and an annotation may reference an entry listed after it. It throws at the
        /// first problem and, apart from EnsureCollections, changes nothing.
        /// </summary>
        public void ValidateBasic()
        {
            EnsureCollections();

            HashSet<int> imageIds = new HashSet<int>();
            HashSet<int> categoryIds = new HashSet<int>();
            HashSet<int> annIds = new HashSet<int>();

            for (int i = 0; i < Images.Count; i++)
            {
                CocoImage img = Images[i];
                if (img == null)
                    throw new InvalidDataException("Image at index " + i.ToString(CultureInfo.InvariantCulture) + " is null.");

                if (!imageIds.Add(img.Id))
                    throw new InvalidDataException("Duplicate image id=" + img.Id.ToString(CultureInfo.InvariantCulture));

                if (string.IsNullOrWhiteSpace(img.FileName))
                    throw new InvalidDataException("Image id=" + img.Id.ToString(CultureInfo.InvariantCulture) + " has empty file_name.");

                if (img.Width <= 0 || img.Height <= 0)
                    throw new InvalidDataException("Image id=" + img.Id.ToString(CultureInfo.InvariantCulture) + " has invalid width/height.");
            }

            for (int i = 0; i < Categories.Count; i++)
            {
                CocoCategory cat = Categories[i];
                if (cat == null)
                    throw new InvalidDataException("Category at index " + i.ToString(CultureInfo.InvariantCulture) + " is null.");

                if (!categoryIds.Add(cat.Id))
                    throw new InvalidDataException("Duplicate category id=" + cat.Id.ToString(CultureInfo.InvariantCulture));

                if (string.IsNullOrWhiteSpace(cat.Name))
                    throw new InvalidDataException("Category id=" + cat.Id.ToString(CultureInfo.InvariantCulture) + " has empty name.");

                // Edges are checked for shape only, and only when keypoint names exist too; the
                // indices are not compared with the number of keypoints.
                if (cat.Keypoints != null && cat.Skeleton != null)
                {
                    for (int s = 0; s < cat.Skeleton.Count; s++)
                    {
                        List<int> edge = cat.Skeleton[s];
                        if (edge == null || edge.Count != 2)
                            throw new InvalidDataException("Category id=" + cat.Id.ToString(CultureInfo.InvariantCulture) + " has invalid skeleton edge.");
                    }
                }
            }

            for (int i = 0; i < Annotations.Count; i++)
            {
                CocoAnnotation ann = Annotations[i];
                if (ann == null)
                    throw new InvalidDataException("Annotation at index " + i.ToString(CultureInfo.InvariantCulture) + " is null.");

                // Annotation ids need only be unique among annotations; they may equal an image or
                // category id.
                if (!annIds.Add(ann.Id))
                    throw new InvalidDataException("Duplicate annotation id=" + ann.Id.ToString(CultureInfo.InvariantCulture));

                if (!imageIds.Contains(ann.ImageId))
                    throw new InvalidDataException("Annotation id=" + ann.Id.ToString(CultureInfo.InvariantCulture) + " references missing image_id=" + ann.ImageId.ToString(CultureInfo.InvariantCulture));

                if (!categoryIds.Contains(ann.CategoryId))
                    throw new InvalidDataException("Annotation id=" + ann.Id.ToString(CultureInfo.InvariantCulture) + " references missing category_id=" + ann.CategoryId.ToString(CultureInfo.InvariantCulture));

                if (ann.BBox == null || ann.BBox.Count != 4)
                    throw new InvalidDataException("Annotation id=" + ann.Id.ToString(CultureInfo.InvariantCulture) + " has invalid bbox.");

                // A null keypoint list passes; only a count not divisible by three fails.
                if (ann.Keypoints != null && ann.Keypoints.Count % 3 != 0)
                    throw new InvalidDataException("Annotation id=" + ann.Id.ToString(CultureInfo.InvariantCulture) + " has invalid keypoints.");
            }
        }

        /// <summary>
        /// Year is the current UTC year as a string and DateCreated the current UTC time. A blank
        /// description falls back to the export text and a null url becomes empty. Each call
        /// returns a new object.
        /// </summary>
        public static CocoInfo CreateDefaultInfo(string description, string url)
        {
            return new CocoInfo
            {
                Year = DateTime.UtcNow.Year.ToString(CultureInfo.InvariantCulture),
                Version = "1",
                Description = string.IsNullOrWhiteSpace(description) ? "Exported from YOLOmarker" : description,
                Contributor = "",
                Url = url ?? "",
                DateCreated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture)
            };
        }

        // =========================================================
        // PROJECT-SCALE YOLO POSE <-> COCO SUPPORT
        // =========================================================

        /// <summary>
        /// Create one YOLO class per category and sequential COCO category ids.
        /// </summary>
        public static YoloPoseProjectMeta CreateSequentialMeta(
            IList<string> classNames,
            int keypointCount,
            bool hasVisibility,
            IList<string> keypointNames,
            IList<int[]> skeleton,
            int cocoCategoryStartId)
        {
            // Every class gets the same keypoint names and skeleton. Class i gets COCO id
            // cocoCategoryStartId + i, e.g. start 1 with names person and dog gives person at
            // class 0 with id 1 and dog at class 1 with id 2. The overloads that take class names
            // pass 0, so their ids equal the class indices.
            if (classNames == null || classNames.Count == 0)
                throw new ArgumentException("classNames is required.", nameof(classNames));
            if (keypointCount < 0)
                throw new ArgumentOutOfRangeException(nameof(keypointCount));

            YoloPoseProjectMeta meta = new YoloPoseProjectMeta();
            meta.KeypointCount = keypointCount;
            meta.HasVisibility = hasVisibility;

            for (int i = 0; i < classNames.Count; i++)
            {
                YoloPoseCategoryMeta c = new YoloPoseCategoryMeta();
                c.YoloClassIndex = i;
                c.CocoCategoryId = cocoCategoryStartId + i;
                // A null name becomes empty here; whether that is accepted is left to
                // meta.Validate below.
                c.Name = classNames[i] ?? string.Empty;
                c.Supercategory = "none";

                if (keypointNames != null)
                {
                    for (int k = 0; k < keypointNames.Count; k++)
                        c.Keypoints.Add(keypointNames[k]);
                }

                if (skeleton != null)
                {
                    for (int s = 0; s < skeleton.Count; s++)
                    {
                        int[] edge = skeleton[s];
                        // Edges are checked while building, so a bad edge throws before any
                        // metadata is returned.
                        if (edge == null || edge.Length != 2)
                            throw new ArgumentException("Each skeleton edge must contain exactly 2 indices.", nameof(skeleton));
                        c.Skeleton.Add(new List<int> { edge[0], edge[1] });
                    }
                }

                meta.Categories.Add(c);
            }

            // The conversion methods in this class run the same EnsureCollections and Validate
            // pair on any metadata before using it.
            meta.EnsureCollections();
            meta.Validate();
            return meta;
        }

        /// <summary>
        /// Create YoloPoseProjectMeta from an existing COCO dataset.
        /// Recommended by default:
        /// - YOLO class index = current order in COCO categories
        /// - COCO category id = original category.Id
        /// </summary>
        public static YoloPoseProjectMeta CreateProjectMetaFromCoco(CocoDataset dataset)
        {
            // Class index is the category's position in Categories, so reordering that list
            // changes the exported class numbers. KeypointCount is the largest name count of any
            // category, e.g. 17 and 5 give 17, and export pads rows of the smaller category with
            // zeros. Visibility is assumed present, and skeleton edges that are not pairs are
            // dropped rather than rejected.
            if (dataset == null)
                throw new ArgumentNullException(nameof(dataset));

            dataset.EnsureCollections();

            YoloPoseProjectMeta meta = new YoloPoseProjectMeta();
            int keypointCount = 0;

            for (int i = 0; i < dataset.Categories.Count; i++)
            {
                CocoCategory cat = dataset.Categories[i];

                YoloPoseCategoryMeta m = new YoloPoseCategoryMeta();
                m.YoloClassIndex = i;
                m.CocoCategoryId = cat.Id;
                m.Name = cat.Name;
                m.Supercategory = string.IsNullOrWhiteSpace(cat.Supercategory) ? "none" : cat.Supercategory;

                if (cat.Keypoints != null)
                {
                    for (int k = 0; k < cat.Keypoints.Count; k++)
                        m.Keypoints.Add(cat.Keypoints[k]);

                    if (cat.Keypoints.Count > keypointCount)
                        keypointCount = cat.Keypoints.Count;
                }

                if (cat.Skeleton != null)
                {
                    for (int s = 0; s < cat.Skeleton.Count; s++)
                    {
                        List<int> edge = cat.Skeleton[s];
                        if (edge != null && edge.Count == 2)
                            m.Skeleton.Add(new List<int> { edge[0], edge[1] });
                    }
                }

                meta.Categories.Add(m);
            }

            meta.KeypointCount = keypointCount;
            meta.HasVisibility = true;
            meta.EnsureCollections();
            meta.Validate();
            return meta;
        }

        public static YoloPoseProjectMeta LoadMetaFromFile(string jsonPath)
        {
            if (string.IsNullOrWhiteSpace(jsonPath))
                throw new ArgumentException("jsonPath is null or empty.", nameof(jsonPath));

            string text = File.ReadAllText(jsonPath, Encoding.UTF8);
            // Unlike Load, this uses default deserializer settings, then fills missing collections
            // and validates before returning.
            YoloPoseProjectMeta meta = JsonConvert.DeserializeObject<YoloPoseProjectMeta>(text);
            if (meta == null)
                throw new InvalidDataException("Failed to deserialize YoloPoseProjectMeta.");

            meta.EnsureCollections();
            meta.Validate();
            return meta;
        }

        /// <summary>
        /// Builds sequential metadata with COCO category ids starting at 0 and converts one label
        /// file with it; image and annotation ids default to 0.
        /// </summary>
        public static CocoDataset FromYoloPose(
            string labelPath,
            int imageWidth,
            int imageHeight,
            string imageFileName,
            IList<string> classNames,
            int keypointCount,
            bool hasVisibility,
            IList<string> keypointNames,
            IList<int[]> skeleton,
            int imageId = 0,
            int annotationStartId = 0)
        {
            YoloPoseProjectMeta meta = CreateSequentialMeta(classNames, keypointCount, hasVisibility, keypointNames, skeleton, 0);
            return FromYoloPose(labelPath, imageWidth, imageHeight, imageFileName, meta, imageId, annotationStartId);
        }

        /// <summary>
        /// Convert one YOLO pose label file into a single-image COCO dataset using YoloPoseProjectMeta.
        ///
        /// YOLO format per object:
        /// class x_center y_center width height (k1_x k1_y k1_v ...)
        ///
        /// visibility semantics for YOLO -> COCO:
        /// - k_orig &lt;= 0 -> not labeled -> treat as 0
        /// - k_orig == 1  -> hidden / occluded but provided -> treat as 1
        /// - k_orig == 2  -> visible -> treat as 2
        /// - other values -> 2 if &gt;= 0.5, otherwise 1
        ///
        /// If hasVisibility == false:
        /// - any keypoint other than (0,0) becomes visibility 2
        /// - (0,0) becomes visibility 0
        /// </summary>
        public static CocoDataset FromYoloPose(
            string labelPath,
            int imageWidth,
            int imageHeight,
            string imageFileName,
            YoloPoseProjectMeta meta,
            int imageId,
            int annotationStartId)
        {
            // Arguments are checked before any file is read. The label file must exist, but the
            // image file is never opened, so the caller supplies its size.
            if (string.IsNullOrWhiteSpace(labelPath))
                throw new ArgumentException("labelPath is null or empty.", nameof(labelPath));
            if (!File.Exists(labelPath))
                throw new FileNotFoundException("YOLO pose label file not found.", labelPath);
            if (imageWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(imageWidth));
            if (imageHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(imageHeight));
            if (meta == null)
                throw new ArgumentNullException(nameof(meta));

            meta.EnsureCollections();
            meta.Validate();

            // The constructor's default info and license are kept; only the three lists are
            // emptied so the result holds just this image and the project's categories.
            CocoDataset ds = new CocoDataset();
            ds.Images.Clear();
            ds.Categories.Clear();
            ds.Annotations.Clear();

            AddCategoriesFromMeta(ds, meta);
            // The image gets license 1, which matches the kept default license.
            ds.AddImage(imageId, imageFileName, imageWidth, imageHeight, 1);

            // Rows are matched to categories by YOLO class index; a row whose class is not in the
            // metadata stops the whole conversion.
            Dictionary<int, YoloPoseCategoryMeta> yoloToMeta = meta.BuildYoloClassIndexToMetaMap();

            string[] lines = File.ReadAllLines(labelPath, Encoding.UTF8);
            int annId = annotationStartId;
            // The token count is fixed per project: 5 box values plus 3 per keypoint with
            // visibility or 2 without, e.g. 17 keypoints give 56 or 39. Any other count throws
            // with the one-based line number; blank lines are skipped before this check.
            int valuesPerKeypoint = meta.HasVisibility ? 3 : 2;
            int expectedTokenCount = 5 + (meta.KeypointCount * valuesPerKeypoint);

            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                string line = raw == null ? string.Empty : raw.Trim();
                if (line.Length == 0)
                    continue;

                // Spaces and tabs both separate tokens, and runs of separators count as one.
                string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != expectedTokenCount)
                {
                    throw new InvalidDataException(
                        "Invalid YOLO pose line at " + (i + 1).ToString(CultureInfo.InvariantCulture) +
                        ". Expected " + expectedTokenCount.ToString(CultureInfo.InvariantCulture) +
                        " values, got " + parts.Length.ToString(CultureInfo.InvariantCulture) +
                        ". Line: " + line);
                }

                int cls = ParseInt(parts[0]);
                YoloPoseCategoryMeta metaCat;
                if (!yoloToMeta.TryGetValue(cls, out metaCat))
                    throw new InvalidDataException("YOLO class index not found in project metadata: " + cls.ToString(CultureInfo.InvariantCulture));

                double xCenter = ParseDouble(parts[1]);
                double yCenter = ParseDouble(parts[2]);
                double wNorm = ParseDouble(parts[3]);
                double hNorm = ParseDouble(parts[4]);

                // YOLO stores box center and size as fractions of the image; COCO needs the
                // top-left corner in pixels. On a 640x480 image, center 0.5, 0.5 with size 0.25,
                // 0.5 gives width 160, height 240, x = (0.5 - 0.125) * 640 = 240 and y = (0.5 -
                // 0.25) * 480 = 120. Values outside 0..1 are not clamped.
                double w = wNorm * imageWidth;
                double h = hNorm * imageHeight;
                double x = (xCenter - wNorm / 2.0) * imageWidth;
                double y = (yCenter - hNorm / 2.0) * imageHeight;

                // With no keypoints in the project each row becomes a box-only annotation, and
                // annId still advances by one per row.
                if (meta.KeypointCount <= 0)
                {
                    ds.AddBoxAnnotation(annId++, imageId, metaCat.CocoCategoryId, x, y, w, h);
                    continue;
                }

                // p walks the tokens after the five box values, advancing by two or three per
                // keypoint depending on the visibility column.
                List<double> kpsAbs = new List<double>(meta.KeypointCount * 3);
                int p = 5;

                for (int k = 0; k < meta.KeypointCount; k++)
                {
                    double kx = ParseDouble(parts[p++]);
                    double ky = ParseDouble(parts[p++]);

                    double absX = kx * imageWidth;
                    double absY = ky * imageHeight;

                    // With a visibility column, 0.7 maps to 2, 0.3 to 1, exactly 1 stays 1 and any
                    // value at or below 0 maps to 0. Without it, only a point at exactly (0, 0)
                    // counts as unlabeled.
                    double cocoV;
                    if (meta.HasVisibility)
                    {
                        double yoloV = ParseDouble(parts[p++]);
                        cocoV = NormalizeVisibilityToCoco(yoloV);
                    }
                    else
                    {
                        cocoV = (kx == 0 && ky == 0) ? 0 : 2;
                    }

                    // An unlabeled point is stored as 0, 0, 0 whatever its coordinates were, so
                    // num_keypoints and export both treat it as absent.
                    if (cocoV <= 0)
                    {
                        kpsAbs.Add(0);
                        kpsAbs.Add(0);
                        kpsAbs.Add(0);
                    }
                    else
                    {
                        kpsAbs.Add(absX);
                        kpsAbs.Add(absY);
                        kpsAbs.Add(cocoV);
                    }
                }

                // Keypoints are stored as x, y, v triplets in pixels even when the input had no
                // visibility column.
                ds.AddKeypointAnnotation(annId++, imageId, metaCat.CocoCategoryId, x, y, w, h, kpsAbs);
            }

            // Normalization and validation run on the single-image result, so problems such as
            // duplicate category ids in the metadata are reported before the caller sees the
            // dataset.
            ds.NormalizeForRoboflow();
            return ds;
        }

        public static CocoDataset FromYoloPoseFolder(
            string imagesFolder,
            string labelsFolder,
            IList<string> classNames,
            int keypointCount,
            bool hasVisibility,
            IList<string> keypointNames,
            IList<int[]> skeleton,
            string searchPattern = "*.*",
            bool recursive = false,
            bool skipImagesWithoutLabel = true)
        {
            // Builds sequential metadata with category ids from 0 and converts the folder with it.
            YoloPoseProjectMeta meta = CreateSequentialMeta(classNames, keypointCount, hasVisibility, keypointNames, skeleton, 0);
            return FromYoloPoseFolder(imagesFolder, labelsFolder, meta, searchPattern, recursive, skipImagesWithoutLabel);
        }

        /// <summary>
        /// Convert a whole YOLO pose folder into a single COCO dataset using YoloPoseProjectMeta.
        /// This supports splitting into train/valid/test because every image keeps its own annotations.
        /// </summary>
        public static CocoDataset FromYoloPoseFolder(
            string imagesFolder,
            string labelsFolder,
            YoloPoseProjectMeta meta,
            string searchPattern,
            bool recursive,
            bool skipImagesWithoutLabel)
        {
            if (string.IsNullOrWhiteSpace(imagesFolder))
                throw new ArgumentException("imagesFolder is null or empty.", nameof(imagesFolder));
            if (string.IsNullOrWhiteSpace(labelsFolder))
                throw new ArgumentException("labelsFolder is null or empty.", nameof(labelsFolder));
            if (!Directory.Exists(imagesFolder))
                throw new DirectoryNotFoundException("Images folder not found: " + imagesFolder);
            if (!Directory.Exists(labelsFolder))
                throw new DirectoryNotFoundException("Labels folder not found: " + labelsFolder);
            if (meta == null)
                throw new ArgumentNullException(nameof(meta));

            meta.EnsureCollections();
            meta.Validate();

            SearchOption searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            // Files are filtered by extension after the search pattern and sorted
            // case-insensitively by full path, which fixes their order and therefore the image ids
            // assigned below.
            List<string> imageFiles = Directory.GetFiles(imagesFolder, searchPattern, searchOption)
                .Where(IsImageFile)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            CocoDataset ds = new CocoDataset();
            ds.Images.Clear();
            ds.Categories.Clear();
            ds.Annotations.Clear();

            AddCategoriesFromMeta(ds, meta);

            // Image ids start at 0 and annotation ids continue across images, e.g. 3 annotations
            // on the first labeled image make the next image's annotations start at id 3.
            int imageId = 0;
            int annotationId = 0;

            for (int i = 0; i < imageFiles.Count; i++)
            {
                string imgPath = imageFiles[i];
                string imgFileName = Path.GetFileName(imgPath);
                string baseName = Path.GetFileNameWithoutExtension(imgPath);
                // The label is looked up by base name directly in labelsFolder, even when images
                // come from subfolders, and only the bare file name is stored as file_name.
                string labelPath = Path.Combine(labelsFolder, baseName + ".txt");

                if (!File.Exists(labelPath))
                {
                    // Skipped images take no id. Unlabeled images that are kept are opened to read
                    // their size and enter the dataset with no annotations.
                    if (skipImagesWithoutLabel)
                        continue;

                    ImageSize sizeWithoutLabel = TryReadImageSize(imgPath);
                    if (sizeWithoutLabel.Width <= 0 || sizeWithoutLabel.Height <= 0)
                        throw new InvalidDataException("Cannot read image size: " + imgPath);

                    ds.AddImage(imageId++, imgFileName, sizeWithoutLabel.Width, sizeWithoutLabel.Height, 1);
                    continue;
                }

                // The size is read from the image itself because YOLO labels hold only normalized
                // values.
                ImageSize size = TryReadImageSize(imgPath);
                if (size.Width <= 0 || size.Height <= 0)
                    throw new InvalidDataException("Cannot read image size: " + imgPath);

                // Each label file becomes its own normalized and validated single-image dataset
                // whose ids continue this dataset's sequence. Only its image and annotations are
                // copied over; its categories, info and licenses are dropped because ds already
                // holds the same categories.
                CocoDataset tmp = FromYoloPose(labelPath, size.Width, size.Height, imgFileName, meta, imageId, annotationId);

                if (tmp.Images.Count != 1)
                    throw new InvalidDataException("Unexpected image count from FromYoloPose for " + imgPath);

                ds.Images.Add(tmp.Images[0]);
                ds.Annotations.AddRange(tmp.Annotations);

                imageId++;
                annotationId += tmp.Annotations.Count;
            }

            // The merged dataset is checked again as a whole, so ids and references are verified
            // across all images together.
            ds.NormalizeForRoboflow();
            ds.ValidateBasic();
            return ds;
        }

        /// <summary>
        /// Categories end up in class-index order. For keypoint projects each entry is replaced by
        /// a keypoint category whose supercategory is the class name and whose names and skeleton
        /// come from the helpers below; otherwise each is re-added as a plain category with
        /// supercategory "none".
        /// </summary>
        private static void AddCategoriesFromMeta(CocoDataset ds, YoloPoseProjectMeta meta)
        {
            ds.Categories.Clear();

            List<YoloPoseCategoryMeta> ordered = meta.Categories.OrderBy(x => x.YoloClassIndex).ToList();

            // First pass: add simple detection categories in class-index order.
            for (int i = 0; i < ordered.Count; i++)
            {
                YoloPoseCategoryMeta c = ordered[i];
                ds.AddCategory(c.CocoCategoryId, c.Name, "none");
            }

            // Second pass: convert the known COCO categories to keypoint categories.
            // Do this by COCO category id; an existing category with the same id is replaced.
            for (int i = 0; i < ordered.Count; i++)
            {
                YoloPoseCategoryMeta cat = ordered[i];
                int categoryId = cat.CocoCategoryId;
                // Removal is by COCO category id, so each first-pass entry is replaced. Re-added
                // entries go to the end of the list, so the final order is class-index order.
                ds.Categories.RemoveAll(x => x != null && x.Id == categoryId);

                if (meta.KeypointCount > 0)
                {
                    // Names are padded or cut to the project keypoint count, so every category in
                    // the project has a list of the same length.
                    List<string> kpNames = GetEffectiveKeypointNames(cat, meta.KeypointCount);
                    List<int[]> skeletonEdges = GetEffectiveSkeleton(cat);
                    ds.AddKeypointCategory(cat.CocoCategoryId, cat.Name, cat.Name, kpNames, skeletonEdges);
                }
                else
                {
                    ds.AddCategory(cat.CocoCategoryId, cat.Name, "none");
                }
            }
        }

        /// <summary>
        /// Blank names and missing positions get kp plus a one-based number, and names beyond
        /// keypointCount are cut off. Example with count 3 and names nose and a blank: the result
        /// is nose, kp2, kp3.
        /// </summary>
        private static List<string> GetEffectiveKeypointNames(YoloPoseCategoryMeta metaCat, int keypointCount)
        {
            List<string> result = new List<string>();

            if (metaCat != null && metaCat.Keypoints != null)
            {
                for (int i = 0; i < metaCat.Keypoints.Count && i < keypointCount; i++)
                    result.Add(string.IsNullOrWhiteSpace(metaCat.Keypoints[i]) ? ("kp" + (i + 1).ToString(CultureInfo.InvariantCulture)) : metaCat.Keypoints[i]);
            }

            while (result.Count < keypointCount)
                result.Add("kp" + (result.Count + 1).ToString(CultureInfo.InvariantCulture));

            return result;
        }

        /// <summary>
        /// Copies pairs into arrays and drops edges that are null or not of length 2; null input
        /// gives an empty list.
        /// </summary>
        private static List<int[]> GetEffectiveSkeleton(YoloPoseCategoryMeta metaCat)
        {
            List<int[]> result = new List<int[]>();
            if (metaCat == null || metaCat.Skeleton == null)
                return result;

            for (int i = 0; i < metaCat.Skeleton.Count; i++)
            {
                List<int> edge = metaCat.Skeleton[i];
                if (edge == null || edge.Count != 2)
                    continue;
                result.Add(new int[] { edge[0], edge[1] });
            }

            return result;
        }

        /// <summary>
        /// Compares the lower-cased extension with a fixed list, so .JPG and .jpg both match; a
        /// path without an extension is rejected.
        /// </summary>
        private static bool IsImageFile(string path)
        {
            string ext = Path.GetExtension(path);
            if (string.IsNullOrWhiteSpace(ext))
                return false;

            ext = ext.ToLowerInvariant();
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".tif" || ext == ".tiff" || ext == ".webp";
        }

        /// <summary>
        /// Width and height default to 0 for this struct; callers reject sizes at or below 0.
        /// </summary>
        private struct ImageSize
        {
            public int Width;
            public int Height;
        }

        /// <summary>
        /// Opens the file read-only with shared read access and gets the size through
        /// System.Drawing with image-data validation off. Exceptions from opening or decoding
        /// propagate to the caller.
        /// </summary>
        private static ImageSize TryReadImageSize(string imagePath)
        {
            using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Image img = Image.FromStream(fs, false, false))
            {
                return new ImageSize { Width = img.Width, Height = img.Height };
            }
        }

        /// <summary>
        /// Invariant culture makes a dot the decimal separator whatever the machine locale; a
        /// malformed token throws FormatException.
        /// </summary>
        private static double ParseDouble(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The class token must be an integer literal, so a token such as 0.0 throws.
        /// </summary>
        private static int ParseInt(string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value is rounded first, then printed with up to decimals fraction digits and no
        /// trailing zeros, e.g. 0.123456789 with 6 gives 0.123457, 0.5 gives 0.5 and 1.0 gives 1.
        /// At decimals 0 or below it is rounded to an integer with Math.Round's default to-even
        /// rule, so 2.5 prints 2.
        /// </summary>
        private static string FormatDouble(double value, int decimals)
        {
            if (decimals <= 0)
                return Math.Round(value, 0).ToString("0", CultureInfo.InvariantCulture);

            return Math.Round(value, decimals).ToString("0." + new string('#', Math.Max(0, decimals)), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps normalized export values inside 0..1, e.g. -0.01 becomes 0 and 1.02 becomes 1.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// Exact 1 and 2 pass through; other positive values split at 0.5, e.g. 0.4 gives 1 and 1.5
        /// gives 2.
        /// </summary>
        private static double NormalizeVisibilityToCoco(double v)
        {
            if (v <= 0.0) return 0.0;
            if (v == 1.0) return 1.0;
            if (v == 2.0) return 2.0;
            return v >= 0.5 ? 2.0 : 1.0;
        }

        /// <summary>
        /// Mode 1 collapses any positive COCO v to 1. Other modes keep 0, 1 and 2 and map values
        /// between them to 1, e.g. 1.5 gives 1 and 3 gives 2.
        /// </summary>
        private static double ConvertCocoVisibilityToYolo(double cocoV, int visibilityMode)
        {
            if (visibilityMode == 1)
                return cocoV > 0 ? 1.0 : 0.0;

            if (cocoV <= 0.0) return 0.0;
            if (cocoV >= 2.0) return 2.0;
            return 1.0;
        }

        // =========================================================
        // EXPORT: COCO -> YOLO POSE
        // =========================================================

        /// <summary>
        /// Convert COCO annotations of one image into YOLO pose labels.
        /// YOLO row format:
        /// class x_center y_center width height kp1_x kp1_y kp1_v ...
        /// where x/y are normalized [0..1] and kp_v is exported as 0/1/2 by default.
        /// </summary>
        public string ToYoloPose(int imageId, bool includeVisibility, int visibilityMode = 2, int decimals = 6)
        {
            // Metadata is rebuilt from this dataset on each call, so class indices follow the
            // current order of Categories.
            YoloPoseProjectMeta meta = CreateProjectMetaFromCoco(this);
            return ToYoloPose(imageId, meta, includeVisibility, visibilityMode, decimals);
        }

        /// <summary>
        /// Convert COCO annotations of one image into YOLO pose labels using explicit project mapping.
        /// This is the safe exporter for real projects, because category ids are preserved:
        /// COCO category_id -> YOLO class index may differ and is stored in YoloPoseProjectMeta.
        /// includeVisibility:
        /// false = write only x y
        /// true  = write x y v
        /// visibilityMode (when v is written):
        /// 1 = binary (0/1)
        /// any other value = 0/1/2
        /// </summary>
        public string ToYoloPose(int imageId, YoloPoseProjectMeta meta, bool includeVisibility, int visibilityMode = 2, int decimals = 6)
        {
            // An unknown image id throws here, while ToYoloPoseFolder only passes ids taken from
            // Images.
            CocoImage image = FindImageById(imageId);
            if (image == null)
                throw new InvalidOperationException("Image not found: " + imageId.ToString(CultureInfo.InvariantCulture));

            // Width and height must be positive because every coordinate is divided by them.
            if (image.Width <= 0 || image.Height <= 0)
                throw new InvalidOperationException("Image width/height must be > 0.");

            if (meta == null)
                throw new ArgumentNullException(nameof(meta));

            meta.EnsureCollections();
            meta.Validate();

            Dictionary<int, YoloPoseCategoryMeta> cocoToMeta = meta.BuildCocoCategoryIdToMetaMap();
            StringBuilder sb = new StringBuilder();

            List<CocoAnnotation> anns = FindAnnotationsByImageId(imageId);
            for (int i = 0; i < anns.Count; i++)
            {
                CocoAnnotation ann = anns[i];
                // Annotations without a four-number bbox are skipped rather than written.
                if (ann == null || ann.BBox == null || ann.BBox.Count != 4)
                    continue;

                YoloPoseCategoryMeta metaCat;
                // Each remaining annotation needs a category in the metadata; a single unmapped
                // category stops the export for the image.
                if (!cocoToMeta.TryGetValue(ann.CategoryId, out metaCat))
                {
                    throw new InvalidOperationException(
                        "Annotation category_id=" + ann.CategoryId.ToString(CultureInfo.InvariantCulture) +
                        " was not found in YoloPoseProjectMeta.");
                }

                // COCO bbox: absolute pixels
                double x = ann.BBox[0];
                double y = ann.BBox[1];
                double w = ann.BBox[2];
                double h = ann.BBox[3];

                // YOLO box: normalized center/size
                double xc = (x + w / 2.0) / image.Width;
                double yc = (y + h / 2.0) / image.Height;
                double wn = w / image.Width;
                double hn = h / image.Height;

                // Center and size are clamped separately, so a box reaching past the edge is not
                // refitted. On a 640x480 image, bbox [240, 120, 160, 240] gives center (240 + 80)
                // / 640 = 0.5 and (120 + 120) / 480 = 0.5 and size 0.25, 0.5, the inverse of the
                // import formula.
                sb.Append(metaCat.YoloClassIndex.ToString(CultureInfo.InvariantCulture));
                sb.Append(' ');
                sb.Append(FormatDouble(Clamp01(xc), decimals));
                sb.Append(' ');
                sb.Append(FormatDouble(Clamp01(yc), decimals));
                sb.Append(' ');
                sb.Append(FormatDouble(Clamp01(wn), decimals));
                sb.Append(' ');
                sb.Append(FormatDouble(Clamp01(hn), decimals));

                // YOLO keypoints: normalized with dynamic count
                int kpCount = meta.KeypointCount;
                // Exactly KeypointCount points are written per row: missing points are written as
                // zeros and extra points in the annotation are ignored.
                if (kpCount > 0)
                {
                    for (int k = 0; k < kpCount; k++)
                    {
                        double px = 0.0, py = 0.0, pv = 0.0;
                        int baseIdx = k * 3;

                        // A point is read only when its full triplet exists starting at index k *
                        // 3.
                        if (ann.Keypoints != null && ann.Keypoints.Count >= baseIdx + 3)
                        {
                            px = ann.Keypoints[baseIdx + 0];
                            py = ann.Keypoints[baseIdx + 1];
                            pv = ann.Keypoints[baseIdx + 2];
                        }

                        double pxn = 0.0, pyn = 0.0;
                        // Points with v at or below 0 are written as 0 0 whatever was stored;
                        // visible points are divided by the image size and clamped.
                        if (pv > 0)
                        {
                            pxn = Clamp01(px / image.Width);
                            pyn = Clamp01(py / image.Height);
                        }

                        sb.Append(' ');
                        sb.Append(FormatDouble(pxn, decimals));
                        sb.Append(' ');
                        sb.Append(FormatDouble(pyn, decimals));

                        // Without this column each point takes two values instead of three, so a
                        // reader must know the same setting to parse the row.
                        if (includeVisibility)
                        {
                            double yoloV = ConvertCocoVisibilityToYolo(pv, visibilityMode);
                            sb.Append(' ');
                            sb.Append(FormatDouble(yoloV, decimals));
                        }
                    }
                }

                // Rows are separated by newlines without a final one, so an image with no rows
                // yields an empty string, which ToYoloPoseFolder uses to detect unlabeled images.
                if (i < anns.Count - 1)
                    sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Save YOLO labels for one image (same basename as image file in COCO).
        ///
        /// For normal YOLO labels:
        /// - YOLO x/y are normalized
        /// - keypoints are relative to the FULL IMAGE
        ///
        /// If a COCO keypoint is slightly outside the image, we clamp it into [0..1]
        /// so the exported label remains a valid normalized YOLO file.
        ///
        /// includeVisibility:
        /// false = write only x y
        /// true  = write x y v
        /// visibilityMode (when v is written):
        /// 1 = binary (0/1)
        /// any other value = 0/1/2
        /// </summary>
        public void ToYoloPoseFile(int imageId, string outputLabelPath, bool includeVisibility, int visibilityMode = 2, int decimals = 6)
        {
            // Builds metadata from this dataset, then writes through the overload that takes
            // explicit metadata.
            YoloPoseProjectMeta meta = CreateProjectMetaFromCoco(this);
            ToYoloPoseFile(imageId, outputLabelPath, meta, includeVisibility, visibilityMode, decimals);
        }

        public void ToYoloPoseFile(int imageId, string outputLabelPath, YoloPoseProjectMeta meta, bool includeVisibility, int visibilityMode = 2, int decimals = 6)
        {
            if (string.IsNullOrWhiteSpace(outputLabelPath))
                throw new ArgumentException("outputLabelPath is null or empty.", nameof(outputLabelPath));

            // The whole label text is built before the file is opened, so a conversion error
            // leaves any existing file untouched; otherwise the file is overwritten.
            string yoloText = ToYoloPose(imageId, meta, includeVisibility, visibilityMode, decimals);
            File.WriteAllText(outputLabelPath, yoloText, Encoding.UTF8);
        }

        public void ToYoloPoseFolder(string outputLabelsFolder, bool includeVisibility, int visibilityMode = 2, int decimals = 6, bool createEmptyLabelFiles = false)
        {
            // Metadata is built once from the current category order and shared by all images.
            YoloPoseProjectMeta meta = CreateProjectMetaFromCoco(this);
            ToYoloPoseFolder(outputLabelsFolder, meta, includeVisibility, visibilityMode, decimals, createEmptyLabelFiles);
        }

        public void ToYoloPoseFolder(string outputLabelsFolder, YoloPoseProjectMeta meta, bool includeVisibility, int visibilityMode = 2, int decimals = 6, bool createEmptyLabelFiles = false)
        {
            if (string.IsNullOrWhiteSpace(outputLabelsFolder))
                throw new ArgumentException("outputLabelsFolder is null or empty.", nameof(outputLabelsFolder));

            if (meta == null)
                throw new ArgumentNullException(nameof(meta));

            EnsureCollections();
            meta.EnsureCollections();
            meta.Validate();

            Directory.CreateDirectory(outputLabelsFolder);

            // Images are written in list order; an image with a bad size or an unmapped category
            // throws and stops the loop, leaving the files already written in place.
            for (int i = 0; i < Images.Count; i++)
            {
                CocoImage img = Images[i];
                // Images with no file name are skipped because the label name is derived from it.
                if (img == null || string.IsNullOrWhiteSpace(img.FileName))
                    continue;

                // Labels are named by the image's base name, so two images with the same base name
                // write the same file and the later one wins.
                string baseName = Path.GetFileNameWithoutExtension(img.FileName);
                string outPath = Path.Combine(outputLabelsFolder, baseName + ".txt");
                string yoloText = ToYoloPose(img.Id, meta, includeVisibility, visibilityMode, decimals);

                // An image without rows gets a file only when createEmptyLabelFiles is set;
                // otherwise an older label at that path is left as it is.
                if (string.IsNullOrWhiteSpace(yoloText))
                {
                    if (createEmptyLabelFiles)
                        File.WriteAllText(outPath, string.Empty, Encoding.UTF8);
                    continue;
                }

                File.WriteAllText(outPath, yoloText, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Export a YOLO split folder structure such as:
        /// outputRoot/train/labels/*.txt
        /// outputRoot/valid/labels/*.txt
        /// outputRoot/test/labels/*.txt
        /// with optional copied images.
        ///
        /// Use this when one dataset corresponds to one split.
        /// </summary>
        public void ToYoloPoseSplitFolder(
            string outputRootFolder,
            string imagesSubfolderName,
            string labelsSubfolderName,
            bool includeVisibility,
            int visibilityMode = 2,
            int decimals = 6,
            bool createEmptyLabelFiles = false,
            bool copyImages = false,
            string sourceImagesFolder = null)
        {
            // Metadata is built once from the current category order before the split export.
            YoloPoseProjectMeta meta = CreateProjectMetaFromCoco(this);
            ToYoloPoseSplitFolder(outputRootFolder, imagesSubfolderName, labelsSubfolderName, meta, includeVisibility, visibilityMode, decimals, createEmptyLabelFiles, copyImages, sourceImagesFolder);
        }

        public void ToYoloPoseSplitFolder(
            string outputRootFolder,
            string imagesSubfolderName,
            string labelsSubfolderName,
            YoloPoseProjectMeta meta,
            bool includeVisibility,
            int visibilityMode = 2,
            int decimals = 6,
            bool createEmptyLabelFiles = false,
            bool copyImages = false,
            string sourceImagesFolder = null)
        {
            if (string.IsNullOrWhiteSpace(outputRootFolder))
                throw new ArgumentException("outputRootFolder is null or empty.", nameof(outputRootFolder));
            if (string.IsNullOrWhiteSpace(imagesSubfolderName))
                throw new ArgumentException("imagesSubfolderName is null or empty.", nameof(imagesSubfolderName));
            if (string.IsNullOrWhiteSpace(labelsSubfolderName))
                throw new ArgumentException("labelsSubfolderName is null or empty.", nameof(labelsSubfolderName));
            if (meta == null)
                throw new ArgumentNullException(nameof(meta));

            // Both subfolder names are joined to the root, and all three folders are created if
            // missing.
            string imagesFolder = Path.Combine(outputRootFolder, imagesSubfolderName);
            string labelsFolder = Path.Combine(outputRootFolder, labelsSubfolderName);

            Directory.CreateDirectory(outputRootFolder);
            Directory.CreateDirectory(imagesFolder);
            Directory.CreateDirectory(labelsFolder);

            // Labels are written before any image is copied, so a missing source image throws
            // after all labels are on disk.
            ToYoloPoseFolder(labelsFolder, meta, includeVisibility, visibilityMode, decimals, createEmptyLabelFiles);

            if (copyImages)
            {
                if (string.IsNullOrWhiteSpace(sourceImagesFolder))
                    throw new ArgumentException("sourceImagesFolder is required when copyImages=true.", nameof(sourceImagesFolder));

                for (int i = 0; i < Images.Count; i++)
                {
                    CocoImage img = Images[i];
                    if (img == null || string.IsNullOrWhiteSpace(img.FileName))
                        continue;

                    // The source path keeps any subfolders inside file_name, while the copy lands
                    // directly in imagesFolder under the bare file name, replacing an existing
                    // file.
                    string srcPath = Path.Combine(sourceImagesFolder, img.FileName);
                    string dstPath = Path.Combine(imagesFolder, Path.GetFileName(img.FileName));

                    if (!File.Exists(srcPath))
                        throw new FileNotFoundException("Source image not found.", srcPath);

                    File.Copy(srcPath, dstPath, true);
                }
            }
        }
    }
}
