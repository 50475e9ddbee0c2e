// Stand-in for OpenCVForUnity: a thin adapter handing each call DataShow makes on to OpenCvSharp4.
// DataShow uses 8-bit Mats and 32-bit int ones, which get and put read and write value by value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Cv2 = OpenCvSharp.Cv2;

namespace OpenCVForUnity.CoreModule
{
    public static class CvType
    {
        public const int CV_8UC1 = 0, CV_32SC1 = 4;
    }

    public class Point
    {
        public double x, y;
        public Point(double x, double y) { this.x = x; this.y = y; }
        internal OpenCvSharp.Point Cv => new OpenCvSharp.Point(x, y);
    }

    public class Size
    {
        public double width, height;
        public Size(double width, double height) { this.width = width; this.height = height; }
        internal OpenCvSharp.Size Cv => new OpenCvSharp.Size(width, height);
    }

    public class Scalar
    {
        internal OpenCvSharp.Scalar Cv;
        public Scalar(params double[] vals) { set(vals); }

        public void set(double[] vals)
        {
            var v = vals.Concat(new double[4]).ToArray();
            Cv = new OpenCvSharp.Scalar(v[0], v[1], v[2], v[3]);
        }
    }

    public class Rect
    {
        public int x, y, width, height;

        public Rect(Point p1, Point p2)
        {
            x = (int)Math.Min(p1.x, p2.x);
            y = (int)Math.Min(p1.y, p2.y);
            width = (int)Math.Max(p1.x, p2.x) - x;
            height = (int)Math.Max(p1.y, p2.y) - y;
        }
    }

    public class Mat
    {
        internal OpenCvSharp.Mat Cv;

        public Mat() { Cv = new OpenCvSharp.Mat(); }
        public Mat(int rows, int cols, int type, Scalar s) { Cv = new OpenCvSharp.Mat(rows, cols, (OpenCvSharp.MatType)type, s.Cv); }
        public static Mat zeros(int rows, int cols, int type) => new Mat(rows, cols, type, new Scalar(0));

        public int rows() => Cv.Rows;
        public int cols() => Cv.Cols;
        public int width() => Cv.Width;
        public int height() => Cv.Height;

        public double[] get(int row, int col)
        {
            var values = new double[Cv.Channels()];
            // Only 8-bit and 32-bit signed depths are read correctly in this stub; any other depth
            // is read as bytes. OpenCVForUnity, by contrast, reads each depth as its own type.
            for (int i = 0; i < values.Length; i++)
                values[i] = Cv.Depth() == CvType.CV_32SC1 ? Marshal.ReadInt32(Cv.Ptr(row, col), i * 4) : Marshal.ReadByte(Cv.Ptr(row, col), i);
            return values;
        }

        // Writes the values one after another from (row, col) on, an int each or saturated to a byte.
        public void put(int row, int col, params double[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (Cv.Depth() == CvType.CV_32SC1)
                    Marshal.WriteInt32(Cv.Ptr(row, col), i * 4, (int)Math.Round(data[i]));
                else
                    Marshal.WriteByte(Cv.Ptr(row, col), i, (byte)Math.Max(0, Math.Min(255, Math.Round(data[i]))));
            }
        }

        public Mat clone() => new Mat { Cv = Cv.Clone() };
        public void convertTo(Mat m, int rtype) { Cv.ConvertTo(m.Cv, (OpenCvSharp.MatType)rtype); }
    }

    public class MatOfPoint
    {
        internal OpenCvSharp.Point[] points;
    }

    public static class Core
    {
        public const int BORDER_CONSTANT = 0;

        public static void flip(Mat src, Mat dst, int flipCode) { Cv2.Flip(src.Cv, dst.Cv, (OpenCvSharp.FlipMode)flipCode); }

        public static void copyMakeBorder(Mat src, Mat dst, int top, int bottom, int left, int right, int borderType, Scalar value)
        {
            Cv2.CopyMakeBorder(src.Cv, dst.Cv, top, bottom, left, right, (OpenCvSharp.BorderTypes)borderType, value.Cv);
        }
    }
}

namespace OpenCVForUnity.ImgprocModule
{
    using OpenCVForUnity.CoreModule;

    public static class Imgproc
    {
        public const int INTER_NEAREST = 0, INTER_CUBIC = 2;
        public const int RETR_EXTERNAL = 0, CHAIN_APPROX_NONE = 1, COLOR_BGR2RGB = 4;

        public static void resize(Mat src, Mat dst, Size dsize, double fx, double fy, int interpolation)
        {
            Cv2.Resize(src.Cv, dst.Cv, dsize.Cv, fx, fy, (OpenCvSharp.InterpolationFlags)interpolation);
        }

        public static void medianBlur(Mat src, Mat dst, int ksize) { Cv2.MedianBlur(src.Cv, dst.Cv, ksize); }
        public static void blur(Mat src, Mat dst, Size ksize) { Cv2.Blur(src.Cv, dst.Cv, ksize.Cv); }

        public static void blur(Mat src, Mat dst, Size ksize, Point anchor, int borderType)
        {
            Cv2.Blur(src.Cv, dst.Cv, ksize.Cv, anchor.Cv, (OpenCvSharp.BorderTypes)borderType);
        }

        public static double threshold(Mat src, Mat dst, double thresh, double maxval, int type)
        {
            return Cv2.Threshold(src.Cv, dst.Cv, thresh, maxval, (OpenCvSharp.ThresholdTypes)type);
        }

        public static void findContours(Mat image, List<MatOfPoint> contours, Mat hierarchy, int mode, int method)
        {
            // This stub ignores the hierarchy Mat and leaves it unfilled, unlike OpenCVForUnity,
            // which writes the contour hierarchy into it.
            Cv2.FindContours(image.Cv, out var points, out _, (OpenCvSharp.RetrievalModes)mode, (OpenCvSharp.ContourApproximationModes)method);
            contours.Clear();
            contours.AddRange(points.Select(p => new MatOfPoint { points = p }));
        }

        public static void drawContours(Mat image, List<MatOfPoint> contours, int contourIdx, Scalar color, int thickness)
        {
            Cv2.DrawContours(image.Cv, contours.Select(c => c.points), contourIdx, color.Cv, thickness);
        }

        public static void applyColorMap(Mat src, Mat dst, int colormap) { Cv2.ApplyColorMap(src.Cv, dst.Cv, (OpenCvSharp.ColormapTypes)colormap); }
        public static void cvtColor(Mat src, Mat dst, int code) { Cv2.CvtColor(src.Cv, dst.Cv, (OpenCvSharp.ColorConversionCodes)code); }

        public static void rectangle(Mat img, Point pt1, Point pt2, Scalar color, int thickness)
        {
            Cv2.Rectangle(img.Cv, pt1.Cv, pt2.Cv, color.Cv, thickness);
        }
    }
}

namespace OpenCVForUnity.ImgcodecsModule
{
    using OpenCVForUnity.CoreModule;

    public static class Imgcodecs
    {
        public static bool imwrite(string filename, Mat img) => Cv2.ImWrite(filename, img.Cv);
    }
}

namespace OpenCVForUnity.UnityUtils
{
    using OpenCVForUnity.CoreModule;
    using UnityEngine;

    public static class Utils
    {
        // With flip (code 0) the Mat shows upright, so the texture's rows, top first, are the Mat's.
        public static void fastMatToTexture2D(Mat mat, Texture2D texture2D, bool flip, int flipCode, bool flipAfter, bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (mat.cols() != texture2D.width || mat.rows() != texture2D.height || mat.Cv.Channels() != 3)
                throw new ArgumentException("The Mat and the Texture2D must be of the same size and RGB24.");
            // flip, flipCode, flipAfter, updateMipmaps and makeNoLongerReadable are all ignored
            // here: the bytes are copied as they are and nothing is applied to a GPU texture.
            // OpenCVForUnity instead flips according to these flags and applies the texture.
            Marshal.Copy(mat.Cv.Data, texture2D.pixels, 0, texture2D.pixels.Length);
        }
    }
}
