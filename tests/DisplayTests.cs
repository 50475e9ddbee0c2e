/*
 * Drives the display controls through Session commands and checks the values they write to the
 * static GlobalData, then renders a known 2x2 frame and checks the screenshot's pixels against
 * OpenCV's JET map, that each blur mode changes the image, and that the mouse tip and heatmap
 * clicks feed the plot series. The three OpenCV tests share ShowKnownData, which writes the frame
 * straight into GlobalData and raises IsDataRefresh. Each of them lowers IsDataRefresh again
 * before the session ends, so Session.Dispose does not click ConnectButton.
 */
using System.IO;
using OpenCvSharp;
using Xunit;

public class DisplayTests
{
    [Fact]
    public void DisplaySettingsSetTheRangeColourMapBorderBlurAndCentroid()
    {
        using (var session = new Session())
        {
            // NaN is refused, so ImgMin and the MinLimit slider both stay at 50.
            session.Run("slide MinLimit 50", "slide MinLimit NaN");
            Assert.Equal(50, GlobalData.ImgMin);
            Assert.Contains("MinLimit: value 50", session.Show());
            // A max below the current min pulls the min down to one under it: max 10 gives min 9.
            session.Run("slide MaxLimit 10");
            Assert.Equal(new[] { 9f, 10f }, new[] { GlobalData.ImgMin, GlobalData.ImgMax });
            session.Run("slide MaxLimit 140", "slide MinLimit 0");
            // The dropdown's options map by index to these OpenCV colour maps, in this order.
            var colorMaps = new[] { ColormapTypes.Jet, ColormapTypes.Hot, ColormapTypes.Hsv, ColormapTypes.Pink, ColormapTypes.Bone };
            for (int i = 0; i < colorMaps.Length; i++)
            {
                session.Run($"select ColorMapDropDown {i}");
                Assert.Equal((int)colorMaps[i], GlobalData.ColorType);
            }
            session.Run("slide WidthSlider 0.5", "slide HeightSlider 0.8", "select BlurSelector 2", "select CenteriodSelector 2");
            // Slider 0.5 gives a width ratio of 0.25 and 0.8 a height ratio of 0.1, compared
            // within FloatComparer's 1e-5.
            Assert.Equal(new[] { 0.25f, 0.1f }, new[] { GlobalData.BoardWidthRatio, GlobalData.BoardHeightRatio }, new FloatComparer());
            Assert.Equal(4, GlobalData.BlurRatio);
            // Centroid option 2 shows the shape centre and hides the centroid.
            Assert.Equal(new[] { false, true }, new[] { GlobalData.ShowCenteriod, GlobalData.ShowShapeCenter });
            // GlobalData is static and keeps these settings into later tests, so the sliders go to
            // 0.9 and blur to off here.
            session.Run("slide WidthSlider 0.9", "slide HeightSlider 0.9", "select BlurSelector 0", "click GuideButton");
            Assert.Contains("[window] GuideInfo opened", session.Output);
        }
    }

    // 2x2 cells: 300 (above the max of 140 and a byte's range) at row 0, col 0, 70 elsewhere, shown in JET.
    private static Session ShowKnownData()
    {
        var session = new Session();
        session.Run("select ColorMapDropDown 0");
        // No sensor is involved: the frame is written straight into GlobalData, and IsDataRefresh
        // plus a short wait let the display draw it.
        GlobalData.Row = GlobalData.Col = 2;
        GlobalData.data = new[] { 300, 70, 70, 70 };
        GlobalData.IsDataRefresh = true;
        session.Run("wait 0.2");
        return session;
    }

    private static Mat Screenshot(Session session)
    {
        // GetTempFileName creates a file, and the appended .png names a second path that the
        // screenshot is written to and ImRead loads as 8-bit BGR.
        var file = Path.GetTempFileName() + ".png";
        session.Run($"screenshot {file}");
        return Cv2.ImRead(file);
    }

    /// <summary>
    /// Gives the BGR colour that OpenCV's JET map assigns to one byte, in the same channel order
    /// ImRead returns.
    /// </summary>
    private static Vec3b Jet(byte value)
    {
        using (var mat = new Mat(1, 1, MatType.CV_8UC1, new Scalar(value)))
        using (var colour = new Mat())
        {
            Cv2.ApplyColorMap(mat, colour, ColormapTypes.Jet);
            return colour.At<Vec3b>(0, 0);
        }
    }

    [Fact, Trait("Category", "OpenCV")]
    public void HeatMapShowsTheCellsFlippedInTheColourMapWithBorderAndFrame()
    {
        using (var session = ShowKnownData())
        {
            var image = Screenshot(session);
            GlobalData.IsDataRefresh = false;
            // The border is 26 px (5% of 512), the frame is white, and the cells are flipped both ways.
            Assert.Equal(Jet(0), image.At<Vec3b>(10, 10));
            Assert.Equal(new Vec3b(255, 255, 255), image.At<Vec3b>(200, 26));
            // Under the 0..140 range 300 clamps to 255 and 70 scales to 127; after the flip row 0,
            // col 0 lands at the bottom right, so (370, 370) shows 255 and (140, 140) shows 127.
            Assert.Equal(Jet(255), image.At<Vec3b>(370, 370));
            Assert.Equal(Jet(127), image.At<Vec3b>(140, 140));
        }
    }

    [Fact, Trait("Category", "OpenCV")]
    public void BlurModesChangeTheImage()
    {
        using (var session = ShowKnownData())
        {
            var sharp = Screenshot(session);
            foreach (var mode in new[] { 1, 2 })
            {
                session.Run($"select BlurSelector {mode}", "wait 0.2");
                var blurred = Screenshot(session);
                // A non-zero norm of the difference means at least one pixel changed.
                Assert.NotEqual(0, Cv2.Norm(sharp, blurred));
            }
            session.Run("select BlurSelector 0");
            GlobalData.IsDataRefresh = false;
            Assert.DoesNotContain("Exception", session.Output);
        }
    }

    [Fact, Trait("Category", "OpenCV")]
    public void ValueTipFollowsTheMouseAndClickedCellsArePlotted()
    {
        using (var session = ShowKnownData())
        {
            // A capacity of 5 fills the plot within the half-second wait below.
            GlobalData.PlotQueueCapacity = 5;
            // Row 0, col 0 of the data is shown bottom right: the tip gives its value and a click plots it.
            session.Run("mouse 774 266", "wait 0.1");
            // The tip sits at (114, -114) and shows the cell value 300 as "3.00V"; the plotted
            // value is 3.
            Assert.Matches(@"ValueTip: position \(114, -114\).*\n\s+ValueText: ""3\.00V""", session.Show());
            session.Run("click Heatmap", "wait 0.5");
            Assert.Contains("Point1 on, 5 points, last 3;", session.Show());
            // Clicking the same cell again switches its series off.
            session.Run("click Heatmap");
            Assert.Contains("Point1 off", session.Show());
            foreach (var cell in new[] { "545 495", "774 495", "545 266", "774 266" })
                session.Run($"mouse {cell}", "wait 0.1", "click Heatmap");
            // Four cells clicked in turn leave three positions plotted, on Point1 to Point3.
            Assert.Matches("Point1 on.*Point2 on.*Point3 on", session.Show());
            Assert.Equal(3, GlobalData.PlotPos.Count);
            // Only the first of these two clicks is on a cell, and the count falls from 3 to 2.
            session.Run("click Heatmap", "mouse 410 130", "wait 0.1", "click Heatmap"); // the border holds no cell
            Assert.Contains("ValueTip [hidden]", session.Show());
            Assert.Equal(2, GlobalData.PlotPos.Count);
            GlobalData.IsDataRefresh = false;
            GlobalData.PlotQueueCapacity = 50;
        }
    }

    private class FloatComparer : System.Collections.Generic.IEqualityComparer<float>
    {
        /// <summary>
        /// GetHashCode returns 0 for every value so that values equal within the tolerance never
        /// hash apart.
        /// </summary>
        public bool Equals(float a, float b) => System.Math.Abs(a - b) < 1e-5;
        public int GetHashCode(float value) => 0;
    }
}
