using System;
using System.IO;

namespace YOLOmarker.Example
{
    /// <summary>
    /// Converts a folder of images with YOLO pose labels to Roboflow-ready COCO JSON and label map
    /// files, then loads that JSON back and exports it again as YOLO labels with image copies.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: Example.exe <images folder> <labels folder> <project meta JSON> <output folder>");
                return 2;
            }

            string imagesFolder = args[0];
            string labelsFolder = args[1];
            string outputFolder = args[3];

            YoloPoseProjectMeta meta = CocoDataset.LoadMetaFromFile(args[2]);
            CocoDataset dataset = CocoDataset.FromYoloPoseFolder(imagesFolder, labelsFolder, meta, "*.*", false, true);

            Directory.CreateDirectory(outputFolder);
            string jsonPath = Path.Combine(outputFolder, "_annotations.coco.json");
            dataset.Save(jsonPath);
            dataset.WriteRoboflowLabelMapFiles(outputFolder, meta);
            Console.WriteLine("Wrote " + jsonPath + " (" + dataset.Images.Count + " images, " + dataset.Annotations.Count + " annotations)");
            Console.WriteLine("Wrote classes.txt, labelmap.txt and data.yaml in " + outputFolder);

            CocoDataset loaded = CocoDataset.Load(jsonPath);
            string yoloFolder = Path.Combine(outputFolder, "yolo");
            loaded.ToYoloPoseSplitFolder(yoloFolder, "images", "labels", meta, meta.HasVisibility, 2, 6, false, true, imagesFolder);
            Console.WriteLine("Wrote YOLO labels and images in " + yoloFolder);
            return 0;
        }
    }
}
