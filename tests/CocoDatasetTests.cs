/*
 * xUnit tests that pin down CocoDataset and YoloPoseProjectMeta: building and looking up COCO data
 * in code, saving and loading JSON, normalizing and validating, and converting between YOLO pose
 * label text and COCO pixel coordinates for single files, folders and a split layout. Most tests
 * start from PersonDataset. Its annotation is exactly what the YOLO row in
 * FromYoloPoseConvertsBoxAndKeypointsToPixels converts to, so the same numbers are checked in both
 * directions. Each test instance writes under a fresh temporary directory that Dispose removes.
 * The last test runs the example program end to end and expects its YOLO output to repeat the
 * input label lines exactly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace YOLOmarker.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test and calls Dispose after it, so each test gets its
    /// own empty directory.
    /// </summary>
    public sealed class CocoDatasetTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps concurrent test classes and runs from sharing a directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "coco-tests-" + Guid.NewGuid().ToString("N"));

        public CocoDatasetTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Recursive delete, since tests leave subfolders such as images, labels and yolo
            // behind.
            Directory.Delete(dir, true);
        }

        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(dir, name);
            // Creates parent folders so names like in/labels/one.txt can be passed directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private string WritePng(string name, int width, int height)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A blank bitmap of the requested size; the tests rely only on its dimensions and its
            // bytes.
            using (Bitmap bmp = new Bitmap(width, height))
                bmp.Save(path, ImageFormat.Png);
            return path;
        }

        private static List<double> Round(IEnumerable<double> values)
        {
            // Six decimals absorb floating error from normalized value times size, e.g. 0.2 * 640
            // need not come out as exactly 128.
            return values.Select(x => Math.Round(x, 6)).ToList();
        }

        // One 640x480 image (id 7) with one 3-keypoint person annotation (category 5).
        private static CocoDataset PersonDataset()
        {
            CocoDataset ds = new CocoDataset();
            ds.AddKeypointCategory(5, "person", "none", new[] { "nose", "left", "right" }, new[] { new[] { 0, 1 } });
            ds.AddImage(7, "img.png", 640, 480);
            // Bbox is x 256, y 216, w 128, h 48; of the three keypoint triplets the middle one is
            // absent (0, 0, 0), which gives num_keypoints 2.
            ds.AddKeypointAnnotation(1, 7, 5, 256, 216, 128, 48, new double[] { 160, 240, 2, 0, 0, 0, 480, 240, 1 });
            return ds;
        }

        // Job 1
        [Fact]
        public void BuildInCodeAndLookUp()
        {
            CocoDataset ds = PersonDataset();
            ds.AddCategory(6, "box", null);
            CocoAnnotation box = ds.AddBoxAnnotation(2, 7, 6, 0, 0, 10, 20);

            // A new dataset already holds one license with id 1, and AddImage without a license
            // argument points at it.
            Assert.Equal(1, ds.Licenses.Single().Id);
            Assert.Equal(1, ds.FindImageById(7).License);
            Assert.Null(ds.FindImageById(8));
            // A null supercategory given to AddCategory is stored as none.
            Assert.Equal("none", ds.FindCategoryById(6).Supercategory);
            Assert.Equal(new List<int> { 0, 1 }, ds.FindCategoryById(5).Skeleton.Single());
            CocoAnnotation kp = ds.FindAnnotationsByImageId(7).Single(x => x.Id == 1);
            Assert.Equal(2, kp.NumKeypoints);
            // Area is width times height: 128 * 48 = 6144 for the keypoint annotation and 10 * 20
            // = 200 for the box.
            Assert.Equal(128 * 48, kp.Area);
            Assert.Equal(200, box.Area);
            Assert.Null(box.Keypoints);
            // Two values cannot form triplets for the category's three keypoints, and a skeleton
            // entry with one index is not a link, so both adders throw ArgumentException.
            Assert.Throws<ArgumentException>(() => ds.AddKeypointAnnotation(3, 7, 5, 0, 0, 1, 1, new double[] { 1, 2 }));
            Assert.Throws<ArgumentException>(() => ds.AddKeypointCategory(8, "x", null, null, new[] { new[] { 0 } }));
        }

        // Job 2
        [Fact]
        public void SaveWritesCocoFieldNamesAndLeavesOutEmptyKeypoints()
        {
            CocoDataset ds = PersonDataset();
            ds.AddCategory(6, "box", "none");
            // Passing null for the license still yields license 1 in the saved JSON.
            ds.AddImage(8, "other.png", 10, 10, null);
            ds.AddBoxAnnotation(2, 8, 6, 1, 1, 2, 2);
            string path = Path.Combine(dir, "out.json");

            ds.Save(path);

            JObject json = JObject.Parse(File.ReadAllText(path));
            // Top-level keys must appear in this order, not merely exist.
            Assert.Equal(new[] { "info", "licenses", "categories", "images", "annotations" }, json.Properties().Select(x => x.Name));
            Assert.Equal(3, json["categories"][0]["keypoints"].Count());
            // Box-only categories and annotations leave their keypoint fields out of the JSON
            // instead of writing null or an empty array.
            Assert.Null(json["categories"][1]["keypoints"]);
            Assert.Null(json["categories"][1]["skeleton"]);
            Assert.Equal(1, (int)json["images"][1]["license"]);
            Assert.Equal("other.png", (string)json["images"][1]["file_name"]);
            Assert.Equal(2, (int)json["annotations"][0]["num_keypoints"]);
            Assert.Equal(7, (int)json["annotations"][0]["image_id"]);
            Assert.Null(json["annotations"][1]["keypoints"]);
            Assert.Null(json["annotations"][1]["num_keypoints"]);
            // A 2 x 2 box gives area 4.
            Assert.Equal(4.0, (double)json["annotations"][1]["area"]);
        }

        // Job 3
        [Fact]
        public void LoadKeepsTheFilesOwnLicensesAndInfo()
        {
            // The file brings its own license with id 1 and an info block without url; Load must
            // keep both instead of the defaults a new dataset starts with.
            string path = WriteFile("in.json",
                "{\"info\": {\"description\": \"Mine\", \"year\": \"2020\"}," +
                " \"licenses\": [{\"id\": 1, \"url\": \"u\", \"name\": \"Mine\"}]," +
                " \"categories\": [{\"id\": 3, \"name\": \"cat\", \"supercategory\": \"animal\"}]," +
                " \"images\": [{\"id\": 4, \"license\": 1, \"file_name\": \"a.png\", \"width\": 10, \"height\": 20}]," +
                " \"annotations\": [{\"id\": 5, \"image_id\": 4, \"category_id\": 3, \"bbox\": [1, 2, 3, 4], \"keypoints\": [1, 2, 2], \"num_keypoints\": 1}]}");

            CocoDataset ds = CocoDataset.Load(path);

            Assert.Equal("Mine", ds.Licenses.Single().Name);
            Assert.Equal("Mine", ds.Info.Description);
            Assert.Equal("2020", ds.Info.Year);
            // Info fields absent from the file stay null.
            Assert.Null(ds.Info.Url);
            Assert.Equal("a.png", ds.FindImageById(4).FileName);
            Assert.Equal(new List<double> { 1, 2, 3, 4 }, ds.FindAnnotationsByImageId(4).Single().BBox);
            Assert.Equal("animal", ds.FindCategoryById(3).Supercategory);

            // Saving and reloading must not add the default license on top of the file's own, so
            // exactly one license remains.
            ds.Save(path);
            Assert.Single(CocoDataset.Load(path).Licenses);
        }

        // Job 4
        [Fact]
        public void NormalizeFillsWhatCanBeFilled()
        {
            CocoDataset ds = new CocoDataset();
            // Removes the default license so that NormalizeForRoboflow has to add it back.
            ds.Licenses.Clear();
            // Empty keypoint names and a blank supercategory: normalizing turns the category into
            // box-only with supercategory none.
            ds.AddKeypointCategory(1, "a", "", new string[0], null).Supercategory = " ";
            ds.AddImage(1, "a.png", 10, 10, null).DateCaptured = null;
            CocoAnnotation kp = ds.AddBoxAnnotation(1, 1, 1, 0, 0, 2, 3);
            // Visibilities 2, 0, 1 give num_keypoints 2; the zero area is recomputed as 2 * 3 = 6,
            // and the null segmentation becomes an empty list.
            kp.Keypoints = new List<double> { 1, 1, 2, 0, 0, 0, 2, 2, 1 };
            kp.Area = 0;
            kp.Segmentation = null;
            // Negative width and an empty keypoint list: normalizing drops the keypoint fields,
            // and the test expects area 0 rather than -1 * 3.
            ds.AddBoxAnnotation(2, 1, 1, 0, 0, -1, 3).Keypoints = new List<double>();

            ds.NormalizeForRoboflow();

            Assert.Equal(1, ds.Licenses.Single().Id);
            Assert.Equal("none", ds.Categories[0].Supercategory);
            Assert.Null(ds.Categories[0].Keypoints);
            Assert.Null(ds.Categories[0].Skeleton);
            Assert.Equal(1, ds.Images[0].License);
            // Only checks that a value was filled, not which value.
            Assert.False(string.IsNullOrEmpty(ds.Images[0].DateCaptured));
            Assert.Equal(6, kp.Area);
            Assert.Empty(kp.Segmentation);
            Assert.Equal(2, kp.NumKeypoints);
            Assert.Null(ds.Annotations[1].Keypoints);
            Assert.Null(ds.Annotations[1].NumKeypoints);
            Assert.Equal(0, ds.Annotations[1].Area);
        }

        /// <summary>
        /// Each entry breaks a PersonDataset in one way, and its key doubles as the theory case
        /// name. The bbox case removes the fourth value and the triplet case leaves 10 keypoint
        /// values. The repeated-id cases reuse image 7, category 5 and annotation 1, while the last
        /// two cases point at image 8 and category 6, neither of which exists.
        /// </summary>
        private static readonly Dictionary<string, Action<CocoDataset>> BadData = new Dictionary<string, Action<CocoDataset>>
        {
            { "null image", ds => ds.Images.Add(null) },
            { "null category", ds => ds.Categories.Add(null) },
            { "null annotation", ds => ds.Annotations.Add(null) },
            { "empty category name", ds => ds.Categories[0].Name = " " },
            { "empty file name", ds => ds.Images[0].FileName = "" },
            { "zero width", ds => ds.Images[0].Width = 0 },
            { "bbox of 3", ds => ds.Annotations[0].BBox.RemoveAt(3) },
            { "keypoints not triplets", ds => ds.Annotations[0].Keypoints.Add(1) },
            { "repeated image id", ds => ds.AddImage(7, "b.png", 1, 1) },
            { "repeated category id", ds => ds.AddCategory(5, "b", null) },
            { "repeated annotation id", ds => ds.AddBoxAnnotation(1, 7, 5, 0, 0, 1, 1) },
            { "missing image", ds => ds.AddBoxAnnotation(2, 8, 5, 0, 0, 1, 1) },
            { "missing category", ds => ds.AddBoxAnnotation(2, 7, 6, 0, 0, 1, 1) },
        };

        /// <summary>
        /// MemberData needs object arrays, so each key is wrapped; passing the key rather than the
        /// action keeps case names readable.
        /// </summary>
        public static IEnumerable<object[]> BadDataCases => BadData.Keys.Select(x => new object[] { x });

        [Theory]
        [MemberData(nameof(BadDataCases))]
        public void NormalizeAndValidateRefuseBadData(string bad)
        {
            // A fresh dataset per case keeps one mutation from leaking into another.
            CocoDataset ds = PersonDataset();
            BadData[bad](ds);
            // Validation, normalization and saving must all refuse the same data.
            Assert.Throws<InvalidDataException>(() => ds.ValidateBasic());
            Assert.Throws<InvalidDataException>(() => ds.NormalizeForRoboflow());

            string path = Path.Combine(dir, "bad.json");
            Assert.Throws<InvalidDataException>(() => ds.Save(path));
            // Save has to check before it writes, so no partial file is left behind.
            Assert.False(File.Exists(path));
        }

        // Job 5
        [Fact]
        public void LabelMapFilesListNamesByClassIndex()
        {
            // Arguments: names, 0 keypoints, no visibility, no keypoint names or skeleton, first
            // COCO id 1. The names include padding, an empty name and a repeat, and the categories
            // are reversed below, yet the files must list only cat and dog, trimmed and in class
            // index order.
            YoloPoseProjectMeta meta = CocoDataset.CreateSequentialMeta(new[] { "cat", " dog ", "", "cat" }, 0, false, null, null, 1);
            meta.Categories.Reverse();

            new CocoDataset().WriteRoboflowLabelMapFiles(dir, meta);

            Assert.Equal(new[] { "cat", "dog" }, File.ReadAllLines(Path.Combine(dir, "classes.txt")));
            Assert.Equal(new[] { "cat", "dog" }, File.ReadAllLines(Path.Combine(dir, "labelmap.txt")));
            // data.yaml maps each class index to its name, then nc gives the count.
            Assert.Equal(new[] { "names:", "  0: cat", "  1: dog", "nc: 2" }, File.ReadAllLines(Path.Combine(dir, "data.yaml")));
        }

        // Job 6
        [Fact]
        public void ProjectMetaFromNamesCocoAndFile()
        {
            // Arguments: names, keypoint count 2, visibility, keypoint names, skeleton, first COCO
            // id 1; ids run 1, 2 while class indexes start at 0.
            YoloPoseProjectMeta seq = CocoDataset.CreateSequentialMeta(new[] { "a", "b" }, 2, true, new[] { "head" }, new[] { new[] { 0, 1 } }, 1);
            Assert.Equal(new[] { 1, 2 }, seq.Categories.Select(x => x.CocoCategoryId));
            Assert.Equal(new[] { 0, 1 }, seq.Categories.Select(x => x.YoloClassIndex));
            // Every category gets the same keypoint names and skeleton, and the single name is not
            // padded to the count of 2.
            Assert.Equal(new List<string> { "head" }, seq.Categories[1].Keypoints);
            Assert.Equal(new List<int> { 0, 1 }, seq.Categories[1].Skeleton.Single());

            CocoDataset ds = PersonDataset();
            ds.AddCategory(2, "box", null);
            // Class indexes follow the dataset's category order, 5 then 2, not id order; the
            // keypoint count comes from the person category, and the box category gets an empty
            // keypoint list.
            YoloPoseProjectMeta fromCoco = CocoDataset.CreateProjectMetaFromCoco(ds);
            Assert.Equal(3, fromCoco.KeypointCount);
            Assert.True(fromCoco.HasVisibility);
            Assert.Equal(new[] { 5, 2 }, fromCoco.Categories.Select(x => x.CocoCategoryId));
            Assert.Equal(new[] { 0, 1 }, fromCoco.Categories.Select(x => x.YoloClassIndex));
            Assert.Empty(fromCoco.Categories[1].Keypoints);

            // The dog entry has keypoints null and no supercategory; loading must leave an empty
            // list, as EnsureCollections does.
            string path = WriteFile("meta.json",
                "{\"keypoint_count\": 2, \"has_visibility\": true, \"categories\": [" +
                "{\"yolo_class_index\": 0, \"coco_category_id\": 10, \"name\": \"cat\", \"supercategory\": \"animal\", \"keypoints\": [\"a\", \"b\"], \"skeleton\": [[0, 1]]}," +
                "{\"yolo_class_index\": 1, \"coco_category_id\": 11, \"name\": \"dog\", \"keypoints\": null}]}");
            YoloPoseProjectMeta loaded = CocoDataset.LoadMetaFromFile(path);
            Assert.Equal(2, loaded.KeypointCount);
            Assert.True(loaded.HasVisibility);
            Assert.Equal(10, loaded.BuildYoloClassIndexToMetaMap()[0].CocoCategoryId);
            Assert.Equal("dog", loaded.BuildCocoCategoryIdToMetaMap()[11].Name);
            Assert.Equal(new List<string> { "a", "b" }, loaded.Categories[0].Keypoints);
            Assert.Equal("animal", loaded.Categories[0].Supercategory);
            Assert.Empty(loaded.Categories[1].Keypoints);
        }

        /// <summary>
        /// Each case breaks one Validate rule: negative keypoint_count, a null category, a repeated
        /// yolo_class_index, a repeated coco_category_id.
        /// </summary>
        [Theory]
        [InlineData("{\"keypoint_count\": -1, \"categories\": []}")]
        [InlineData("{\"categories\": [null]}")]
        [InlineData("{\"categories\": [{\"yolo_class_index\": 0, \"coco_category_id\": 1}, {\"yolo_class_index\": 0, \"coco_category_id\": 2}]}")]
        [InlineData("{\"categories\": [{\"yolo_class_index\": 0, \"coco_category_id\": 1}, {\"yolo_class_index\": 1, \"coco_category_id\": 1}]}")]
        public void MetaValidateRefusesWhatConvertersCannotUse(string json)
        {
            string path = WriteFile("meta.json", json);
            Assert.Throws<InvalidDataException>(() => CocoDataset.LoadMetaFromFile(path));
        }

        // Job 7
        [Fact]
        public void FromYoloPoseConvertsBoxAndKeypointsToPixels()
        {
            // The leading blank line must be ignored. Trace: x centre 0.5 * 640 = 320 and width
            // 0.2 * 640 = 128, so left = 320 - 64 = 256; y centre 240 and height 48 give top 216.
            // Keypoints become (160, 240, 2), (0, 0, 0) and (480, 240, 1): the point with
            // visibility 0 is written as zeros although its row coordinates are 0.9, 0.9.
            string label = WriteFile("a.txt", "\n0 0.5 0.5 0.2 0.1 0.25 0.5 2 0.9 0.9 0 0.75 0.5 1\n");

            // After the names: 3 keypoints with visibility, one keypoint name, no skeleton, image
            // id 4, first annotation id 9; the category id equals the class index 0.
            CocoDataset ds = CocoDataset.FromYoloPose(label, 640, 480, "a.png", new[] { "person" }, 3, true, new[] { "nose" }, null, 4, 9);

            CocoAnnotation ann = ds.Annotations.Single();
            Assert.Equal(9, ann.Id);
            Assert.Equal(4, ann.ImageId);
            Assert.Equal(0, ann.CategoryId);
            Assert.Equal(new List<double> { 256, 216, 128, 48 }, Round(ann.BBox));
            Assert.Equal(new List<double> { 160, 240, 2, 0, 0, 0, 480, 240, 1 }, Round(ann.Keypoints));
            Assert.Equal(2, ann.NumKeypoints);
            // Keypoint names not supplied are filled in as kp plus the one-based position.
            Assert.Equal(new List<string> { "nose", "kp2", "kp3" }, ds.FindCategoryById(0).Keypoints);
            Assert.Equal("a.png", ds.FindImageById(4).FileName);
        }

        [Fact]
        public void FromYoloPoseKeepsExactlyTheMetadataCategories()
        {
            // Class index 1 with no keypoint fields, matching the keypoint count of 0 in the meta
            // below.
            string label = WriteFile("a.txt", "1 0.5 0.5 0.2 0.1");
            YoloPoseProjectMeta meta = CocoDataset.CreateSequentialMeta(new[] { "a", "b", "c" }, 0, true, null, null, 1);

            CocoDataset ds = CocoDataset.FromYoloPose(label, 100, 100, "a.png", meta, 0, 0);

            // All three meta categories are kept although only b is used, and class 1 maps to COCO
            // id 2.
            Assert.Equal(new[] { "1:a", "2:b", "3:c" }, ds.Categories.Select(x => x.Id + ":" + x.Name));
            Assert.Equal(2, ds.Annotations.Single().CategoryId);
            Assert.Null(ds.Annotations.Single().Keypoints);
        }

        [Fact]
        public void FromYoloPoseMapsVisibilityToCoco()
        {
            // YOLO visibility values become COCO 0, 1 or 2: the five rows carry -1, 0.3, 0.7, 1
            // and 1.5 and are expected as 0, 1, 2, 1, 2.
            string label = WriteFile("a.txt", "0 0.5 0.5 1 1 0.5 0.5 -1\n0 0.5 0.5 1 1 0.5 0.5 0.3\n0 0.5 0.5 1 1 0.5 0.5 0.7\n0 0.5 0.5 1 1 0.5 0.5 1\n0 0.5 0.5 1 1 0.5 0.5 1.5");
            CocoDataset withV = CocoDataset.FromYoloPose(label, 10, 10, "a.png", new[] { "a" }, 1, true, null, null);
            Assert.Equal(new double[] { 0, 1, 2, 1, 2 }, withV.Annotations.Select(x => x.Keypoints[2]));

            // Without a visibility column, a point at (0, 0) counts as absent and becomes 0, 0, 0,
            // while (0.5, 0) on a 10 pixel image becomes (5, 0, 2).
            string noV = WriteFile("b.txt", "0 0.5 0.5 1 1 0 0 0.5 0");
            CocoDataset withoutV = CocoDataset.FromYoloPose(noV, 10, 10, "b.png", new[] { "a" }, 2, false, null, null);
            Assert.Equal(new List<double> { 0, 0, 0, 5, 0, 2 }, withoutV.Annotations.Single().Keypoints);
        }

        /// <summary>
        /// Four numbers fall short of a box, an extra 7 overruns a 0-keypoint row even with
        /// visibility on, and class 3 is beyond the two names. The valid first line shows that one
        /// bad line fails the whole file.
        /// </summary>
        [Theory]
        [InlineData("0 0.5 0.5 0.2")]
        [InlineData("0 0.5 0.5 0.2 0.1 7")]
        [InlineData("3 0.5 0.5 0.2 0.1")]
        public void FromYoloPoseRefusesBadRows(string row)
        {
            string label = WriteFile("a.txt", "0 0.5 0.5 0.2 0.1\n" + row);
            Assert.Throws<InvalidDataException>(() => CocoDataset.FromYoloPose(label, 10, 10, "a.png", new[] { "a", "b" }, 0, true, null, null));
        }

        // Job 8
        [Fact]
        public void FromYoloPoseFolderReadsImageSizes()
        {
            // Written b first so the test shows ids follow file name order, not creation order;
            // notes.txt must never become an image.
            WritePng("images/b.png", 64, 32);
            WritePng("images/a.png", 20, 10);
            WriteFile("images/notes.txt", "not an image");
            WriteFile("labels/b.txt", "0 0.5 0.5 0.5 0.5 0.5 0.5 2\n0 0.25 0.25 0.5 0.5 0 0 0");
            string images = Path.Combine(dir, "images");
            string labels = Path.Combine(dir, "labels");

            // By default only images with a label file are kept, so b.png alone gets id 0. Its
            // first row has centre 32, 16 and size 32 x 16, giving bbox 16, 8, 32, 16 and keypoint
            // 32, 16, 2.
            CocoDataset skipped = CocoDataset.FromYoloPoseFolder(images, labels, new[] { "a" }, 1, true, null, null);
            CocoImage b = skipped.Images.Single();
            Assert.Equal(new object[] { 0, "b.png", 64, 32 }, new object[] { b.Id, b.FileName, b.Width, b.Height });
            Assert.Equal(new List<double> { 16, 8, 32, 16 }, skipped.Annotations[0].BBox);
            Assert.Equal(new List<double> { 32, 16, 2 }, skipped.Annotations[0].Keypoints);

            // With the *.* pattern and both flags false, a.png is kept without labels and ids
            // follow name order, so b.png becomes 1 and both its annotations point there, while
            // annotation ids still start at 0.
            CocoDataset all = CocoDataset.FromYoloPoseFolder(images, labels, new[] { "a" }, 1, true, null, null, "*.*", false, false);
            Assert.Equal(new[] { "0:a.png:20", "1:b.png:64" }, all.Images.Select(x => x.Id + ":" + x.FileName + ":" + x.Width));
            Assert.Equal(new[] { 0, 1 }, all.Annotations.Select(x => x.Id));
            Assert.All(all.Annotations, x => Assert.Equal(1, x.ImageId));
        }

        // Job 9
        [Fact]
        public void ToYoloPoseWritesNormalizedRowsAndVisibility()
        {
            CocoDataset ds = PersonDataset();
            // Box 0, 0, 64, 48 gives centre 32 / 640 = 0.05 and 24 / 480 = 0.05 with size 0.1 x
            // 0.1; the COCO visibilities 0.5, 3 and 0 are written as 1, 2 and 0.
            ds.AddKeypointAnnotation(2, 7, 5, 0, 0, 64, 48, new double[] { 64, 48, 0.5, 64, 48, 3, 0, 0, 0 });

            // Rows are joined by Environment.NewLine, with no trailing newline.
            Assert.Equal("0 0.5 0.5 0.2 0.1 0.25 0.5 2 0 0 0 0.75 0.5 1" + Environment.NewLine +
                "0 0.05 0.05 0.1 0.1 0.1 0.1 1 0.1 0.1 2 0 0 0", ds.ToYoloPose(7, true));
            // With the extra argument 1, the first keypoint's visibility 2 is written as 1, the
            // same as the third's.
            Assert.Equal("0 0.5 0.5 0.2 0.1 0.25 0.5 1 0 0 0 0.75 0.5 1", ds.ToYoloPose(7, true, 1).Split('\n')[0].TrimEnd());
            // Without visibility each keypoint is only an x, y pair, and the absent point becomes
            // 0 0.
            Assert.Equal("0 0.5 0.5 0.2 0.1 0.25 0.5 0 0 0.75 0.5", ds.ToYoloPose(7, false).Split('\n')[0].TrimEnd());

            YoloPoseProjectMeta meta = CocoDataset.CreateProjectMetaFromCoco(ds);
            // Changing the class index in the meta changes the first field of the written row to
            // 3.
            meta.Categories[0].YoloClassIndex = 3;
            string path = Path.Combine(dir, "img.txt");
            ds.ToYoloPoseFile(7, path, meta, false, 2, 2);
            Assert.StartsWith("3 0.5 0.5 0.2 0.1 0.25 0.5 0 0 0.75 0.5", File.ReadAllText(path));

            ds.ToYoloPoseFile(7, path, true);
            Assert.Equal(ds.ToYoloPose(7, true), File.ReadAllText(path));

            // This meta starts at COCO id 0 and has no category 5, so conversion throws; an
            // unknown image id 8 throws the same way.
            YoloPoseProjectMeta other = CocoDataset.CreateSequentialMeta(new[] { "a" }, 3, true, null, null, 0);
            Assert.Throws<InvalidOperationException>(() => ds.ToYoloPose(7, other, true));
            Assert.Throws<InvalidOperationException>(() => ds.ToYoloPose(8, true));
        }

        // Job 10
        [Fact]
        public void ToYoloPoseFolderWritesOneFilePerLabeledImage()
        {
            CocoDataset ds = PersonDataset();
            // Image 8 has no annotations, and its file name has a subfolder.
            ds.AddImage(8, "sub/empty.jpg", 10, 10);
            string labels = Path.Combine(dir, "labels");

            // By default an image without annotations gets no file, so only img.txt is written.
            ds.ToYoloPoseFolder(labels, true);
            Assert.Equal(new[] { "img.txt" }, Directory.GetFiles(labels).Select(Path.GetFileName));
            Assert.Equal(ds.ToYoloPose(7, true), File.ReadAllText(Path.Combine(labels, "img.txt")));

            // With these extra arguments the unlabeled image gets an empty label file, named from
            // the file name without its subfolder.
            ds.ToYoloPoseFolder(labels, true, 2, 6, true);
            Assert.Equal("", File.ReadAllText(Path.Combine(labels, "empty.txt")));
        }

        // Job 11
        [Fact]
        public void ToYoloPoseSplitFolderWritesLabelsAndCopiesImages()
        {
            string source = Path.GetDirectoryName(WritePng("src/img.png", 640, 480));
            CocoDataset ds = PersonDataset();
            string root = Path.Combine(dir, "train");

            // Copies each image from the source folder into root/images, byte for byte, next to
            // its label in root/labels.
            ds.ToYoloPoseSplitFolder(root, "images", "labels", true, 2, 6, false, true, source);

            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "img.png")), File.ReadAllBytes(Path.Combine(root, "images", "img.png")));
            Assert.Equal(ds.ToYoloPose(7, true), File.ReadAllText(Path.Combine(root, "labels", "img.txt")));

            // An image not present in the source folder makes the copy throw
            // FileNotFoundException; asking to copy with no source folder throws
            // ArgumentException.
            ds.AddImage(8, "missing.png", 10, 10);
            Assert.Throws<FileNotFoundException>(() => ds.ToYoloPoseSplitFolder(root, "images", "labels", true, 2, 6, false, true, source));
            Assert.Throws<ArgumentException>(() => ds.ToYoloPoseSplitFolder(root, "images", "labels", true, 2, 6, false, true, null));
        }

        // Job 12
        [Fact]
        public void ExampleConvertsFoldersBothWays()
        {
            WritePng("in/images/one.png", 64, 48);
            WritePng("in/images/two.png", 32, 32);
            // Two rows for one.png and one for two.png, three annotations in all; the round trip
            // must reproduce each line exactly.
            string[] one = { "0 0.5 0.5 0.25 0.5 0.25 0.5 2 0 0 0 0.75 0.5 1", "1 0.25 0.25 0.125 0.25 0.5 0.5 2 0.5 0.25 2 0.25 0.5 1" };
            string[] two = { "1 0.5 0.5 1 1 0.5 0.5 2 0.25 0.25 1 0.75 0.75 2" };
            WriteFile("in/labels/one.txt", string.Join("\n", one));
            WriteFile("in/labels/two.txt", string.Join("\n", two));
            // Only cat names its keypoints, and the dog entry lists none.
            string meta = WriteFile("in/meta.json",
                "{\"keypoint_count\": 3, \"has_visibility\": true, \"categories\": [" +
                "{\"yolo_class_index\": 0, \"coco_category_id\": 1, \"name\": \"cat\", \"keypoints\": [\"nose\", \"left\", \"right\"]}," +
                "{\"yolo_class_index\": 1, \"coco_category_id\": 2, \"name\": \"dog\"}]}");
            string output = Path.Combine(dir, "out");

            // Arguments: image folder, label folder, metadata file, output folder; a return of 0
            // means success.
            int code = YOLOmarker.Example.Program.Main(new[] { Path.Combine(dir, "in/images"), Path.Combine(dir, "in/labels"), meta, output });

            Assert.Equal(0, code);
            // The output holds a COCO file, the three label map files, and a yolo folder with
            // labels and copied images.
            CocoDataset coco = CocoDataset.Load(Path.Combine(output, "_annotations.coco.json"));
            Assert.Equal(new[] { "1:cat", "2:dog" }, coco.Categories.Select(x => x.Id + ":" + x.Name));
            Assert.Equal(new[] { "one.png", "two.png" }, coco.Images.Select(x => x.FileName));
            Assert.Equal(3, coco.Annotations.Count);
            Assert.Equal(new[] { "cat", "dog" }, File.ReadAllLines(Path.Combine(output, "classes.txt")));
            Assert.Equal(new[] { "cat", "dog" }, File.ReadAllLines(Path.Combine(output, "labelmap.txt")));
            Assert.Equal("nc: 2", File.ReadAllLines(Path.Combine(output, "data.yaml")).Last());
            Assert.Equal(one, File.ReadAllLines(Path.Combine(output, "yolo", "labels", "one.txt")));
            Assert.Equal(two, File.ReadAllLines(Path.Combine(output, "yolo", "labels", "two.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "in/images/two.png")), File.ReadAllBytes(Path.Combine(output, "yolo", "images", "two.png")));
        }
    }
}
