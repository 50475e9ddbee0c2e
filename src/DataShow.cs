/*
 * Renders the Row by Col sensor frame in GlobalData.data as a colour heat map on a RawImage, shows
 * the raw value under the cursor, and charts values of up to three clicked cells. While
 * GlobalData.IsDataRefresh is set, FixedUpdate runs DoArgorithm, which builds, flips, maps to
 * 0–255 and optionally filters the matrix. It then runs DoPlot, which scales the image into the
 * bordered plot rectangle and colours it, and then GetValueFromImage. Update feeds the chart from
 * the selected cells. tmpMat keeps flipped raw values for the tip, and uiPos passes the cursor
 * cell to OnImageClick.
 */
using System.Collections.Generic;
using UnityEngine;
using XCharts.Runtime;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.ImgcodecsModule;
using System.Collections.Concurrent;
using Michsky.MUIP;
using System.IO.Ports;
using System;
using UnityEngine.UI;
using TMPro;

public class DataShow : MonoBehaviour
{
    [SerializeField] private RawImage win;
    [SerializeField] private GameObject ValueTip;
    /// <summary>
    /// Width and height of this rect are mapped onto the full texture.
    /// </summary>
    [SerializeField] private RectTransform TipsArea;
    [SerializeField] private LineChart Chart;

    /// <summary>
    /// 用于存储OpenCV图像的容器
    /// </summary>
    private Texture2D imgTexture;
    private Mat srcMat;
    /// <summary>
    /// Flipped raw values at grid size, read by the value tip and the BlurRatio 4 filter.
    /// </summary>
    private Mat tmpMat;

    /// <summary>
    /// 3个点用于画面板
    /// </summary>
    private Point start = new Point(0, 0), end = new Point(0, 0);
    private Size box = new Size(0, 0);
    private Scalar _scalar = new Scalar(0);
    private double[] _scalar_val = new double[4];

    private int canvasWidth, canvasHeight;
    private int boardWidth, boardHeight;
    private int blockWidth, blockHeight;
    /// <summary>
    /// OpenCV takes end minus start as its size, one pixel less than the span between the margins.
    /// </summary>
    private OpenCVForUnity.CoreModule.Rect block;
    /// <summary>
    /// After a hit in GetValueFromImage, holds the fractional column in x and row in y for
    /// OnImageClick.
    /// </summary>
    private Vector2 uiPos;

    /// <summary>
    /// Start is called before the first frame update
    /// </summary>
    void Start()
    {
        canvasWidth = win.texture.width;
        canvasHeight = win.texture.height;
        srcMat = new Mat(canvasHeight, canvasWidth, CvType.CV_8UC1, new Scalar(0, 0, 0));
        tmpMat = new Mat(canvasHeight, canvasWidth, CvType.CV_8UC1, new Scalar(0, 0, 0));
        imgTexture = new Texture2D(srcMat.cols(), srcMat.rows(), TextureFormat.RGB24, false);
        GlobalData.PlotPos = new List<Vector2Int>(3);
        SetPlot();
    }
    /// <summary>
    /// True only while the cursor is over a cell.
    /// </summary>
    bool _clickAvailable = false;
    Vector2 _lastRatio = new Vector2(0,0);
    // Update is called once per frame
    void Update()
    {
        if (GlobalData.IsDataRefresh)
        {
            DoCollectChartData();
        }
    }

    private void FixedUpdate() {
        if (GlobalData.IsDataRefresh)
        {
            DataVisualizerUpdate();
            GetValueFromImage();
        }
    }

    /// <summary>
    /// Example: 640 by 480 texture, ratios 0.05, 32 by 24 grid: margins 32 and 24, cells 18 by 18,
    /// end (607,455), block 575 by 431.
    /// </summary>
    private void SetPlot(){
        boardWidth = Mathf.RoundToInt(win.texture.width * GlobalData.BoardWidthRatio);
        boardHeight= Mathf.RoundToInt(win.texture.height * GlobalData.BoardHeightRatio);
        blockWidth = (win.texture.width - boardWidth * 2) / GlobalData.Col;
        blockHeight = (win.texture.height - boardHeight * 2) / GlobalData.Row;
        start.x = boardWidth;
        start.y = boardHeight;
        end.x = win.texture.width - boardWidth-1;
        end.y = win.texture.height - boardHeight-1;
        block = new OpenCVForUnity.CoreModule.Rect(start,end);
    }

    // 绘制图像曲线函数
    public void DataVisualizerUpdate()
    {
        // DoPlot needs DoArgorithm's 8-bit result, and the texture copy needs DoPlot's RGB image
        // at texture size.
        DoArgorithm();

        /// 绘制前景
        DoPlot();

        // 将Mat图像转换为Texture2D格式
        Utils.fastMatToTexture2D(srcMat, imgTexture, true, 0, false, false, false);
        // 将纹理数据传输给Image
        win.texture = imgTexture;
    }

    /// <summary>
    /// Flip code -1 reverses both axes, turning the frame 180 degrees; BlurRatio values other than
    /// 2 and 4 skip filtering, leaving one pixel per cell.
    /// </summary>
    public void DoArgorithm(){
        // 将数据存储在Mat结构中进行可视化
        srcMat = SensorData2Mat(GlobalData.data, GlobalData.Row, GlobalData.Col);
        // 图片旋转以手指视为正前方
        Core.flip(srcMat, srcMat, -1);
        // Copied before mapping so the tip and the filter below work in raw sensor units.
        tmpMat = srcMat.clone();
        Imgcodecs.imwrite("D://src1.png", srcMat);
        // // 将数值均衡成0-255之间可显示的数值
        for (var i = 0; i < srcMat.width(); i++)
        {
            for (var j = 0; j < srcMat.height(); j++)
            {
                // get and put take (row, column); each level, 0 to 255, goes back into the 32-bit
                // matrix before conversion.
                var val = GetEqualizeColor(srcMat.get(j, i)[0]);
                // it比较类似一个迭代器，获取的相邻的元素，存取都是两个元素
                srcMat.put(j, i, val);
            }
        }
        srcMat.convertTo(srcMat, CvType.CV_8UC1);
        Imgcodecs.imwrite("D://src2.png", srcMat);
        // This branch scales to five pixels per cell, then median-filters with a 5 by 5 kernel.
        if (GlobalData.BlurRatio == 2)
        {
            // // 双倍放大矩阵重心提取算法会更精准
            Imgproc.resize(srcMat, srcMat, new Size(GlobalData.Col * 5, GlobalData.Row * 5), 0.0, 0.0, Imgproc.INTER_CUBIC);
            // // 中值滤波，卷积核大小只能为3,5,7等奇数，不能为偶数
            Imgproc.medianBlur(srcMat, srcMat, 5);
        }
        else if (GlobalData.BlurRatio == 4)
        {
            // 生成单通道图像
            Mat tmp2Mat = Mat.zeros(srcMat.height(), srcMat.width(), CvType.CV_8UC1);
            // Background level for the mean image, also the binary threshold for contours.
            int val = 10;
            Imgproc.blur(srcMat, tmp2Mat, new Size(3, 3));
            Imgcodecs.imwrite("D://src3.png", srcMat);
            Imgproc.medianBlur(srcMat, srcMat, 3);
            Imgcodecs.imwrite("D://src4.png", srcMat);
            // 给背景噪声降低，让背景平坦，不要出现噪声
            // 遍历特征点和均值滤波图，如果前者小于min值，将两图中该特征点置0
            // 如果均值滤波的特征点大于val，表示是特征点，那么赋值给保留的矩阵
            // 如果不是，但是原矩阵大于30也保留，确定特征点使背景平坦
            for (var i = 0; i < srcMat.width(); i++)
            {
                for (var j = 0; j < srcMat.height(); j++)
                {
                    // With ImgMin 0: raw 50 and mean 8 takes 8; raw 50 and mean 20 takes raw 50;
                    // raw 20 and mean 20 keeps the median.
                    if (tmpMat.get(j, i)[0] < GlobalData.ImgMin)
                    {
                        srcMat.put(j, i, 0);
                    }
                    else if (tmp2Mat.get(j, i)[0] < val)
                    {
                        srcMat.put(j, i, tmp2Mat.get(j, i)[0]);
                    }
                    else if (tmpMat.get(j, i)[0] > 30)
                    {
                        srcMat.put(j, i, tmpMat.get(j, i)[0]);
                    }
                }
            }
            Imgcodecs.imwrite("D://src5.png", srcMat);
            // 不改变图像长宽，通过均值再滤波一次
            Imgproc.blur(srcMat, srcMat, new Size(3, 3), new Point(-1, -1), 1);
            // 保留下去很多噪点，计算特征点，由需要将图像放大
            Imgcodecs.imwrite("D://src6.png", srcMat);
            // The blur above uses border type 1, replicating edge pixels; this scales to four
            // pixels per cell.
            Imgproc.resize(srcMat, srcMat, new Size(GlobalData.Col * GlobalData.BlurRatio, GlobalData.Row * GlobalData.BlurRatio), 0.0, 0.0, Imgproc.INTER_CUBIC);

            // 图像分割（过滤掉不超过val的特征点）
            Imgproc.threshold(srcMat, tmp2Mat, val, 255, 0);
            // 提取图像轮廓
            List<MatOfPoint> contours = new List<MatOfPoint>();
            Mat hierarchy = new Mat();
            // Levels above val became 255; only outermost contours are kept, and they are drawn
            // into srcMat at level 40.
            Imgproc.findContours(tmp2Mat, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_NONE);
            for (var i = 0; i < contours.Count; i++)
            {
                Imgproc.drawContours(srcMat, contours, i, new Scalar(40), 1);
            }
            Imgcodecs.imwrite("D://src7.png", srcMat);
        }
    }

    public void DoPlot(){
        if(_lastRatio.x!=GlobalData.BoardWidthRatio || _lastRatio.y != GlobalData.BoardHeightRatio){
            SetPlot();
            _lastRatio.x = GlobalData.BoardWidthRatio;
            _lastRatio.y = GlobalData.BoardHeightRatio;
        }
        Imgproc.resize(srcMat,srcMat,new Size(block.width,block.height),0,0,Imgproc.INTER_NEAREST); //INTER_LINEAR INTER_NEAREST INTER_CUBIC INTER_AREA INTER_LANCZOS4
        // Bottom and right padding take the rest, so the image is exactly texture size: with the
        // example, 24, 25, 32 and 33 pixels.
        Core.copyMakeBorder(srcMat, srcMat, boardHeight, win.texture.height - boardHeight - srcMat.height(), boardWidth,  win.texture.width - boardWidth - srcMat.width(), Core.BORDER_CONSTANT, new Scalar(0));
        // The colour map yields BGR; swapping to RGB matches the RGB24 texture.
        Imgproc.applyColorMap(srcMat, srcMat, GlobalData.ColorType);
        Imgproc.cvtColor(srcMat, srcMat, Imgproc.COLOR_BGR2RGB);

        // 绘制区域背景边框
        for (int i = 0; i < 4; ++i)
        {
            _scalar_val[i] = 255;
        }
        _scalar_val[3] = 0;
        _scalar.set(_scalar_val);
        Imgproc.rectangle(srcMat, start, end, _scalar, 1);
    }

    // 将传入的原生数据转换到0-255的区间，后续将这个区间以RGBA热力图的方式显示
    public int GetEqualizeColor(double val)
    {
        float tmp = 0;
        if (val < GlobalData.ImgMin)
        {
            return 0;
        }
        else if (val > GlobalData.ImgMax)
        {
            return 255;
        }
        else
        {
            // Example: range 0 to 140, raw 70 gives 127.5, floored to 127.
            tmp = (float)(val - GlobalData.ImgMin) / Mathf.Abs(GlobalData.ImgMax - GlobalData.ImgMin) * 255;
            return Mathf.FloorToInt(tmp);
        }
    }


    /// <summary>
    /// 将数值均分到某范围可视化为图
    /// </summary>
    /// <param name="blurImg"></param>
    /// <param name="num"></param>
    public Mat ImageSlice(Mat blurImg, int num)
    {
        // Example: num 5 gives gap 51; each open band is set to its upper bound, which the next
        // band excludes, so no value moves twice; num 0 leaves the image unchanged.
        int gap = Mathf.FloorToInt(255f / num);
        // 分为num段
        for (int i = 0; i < num; i++)
        {
            if (i == 0)
            {
                blurImg = SliceImageBytThreshold(blurImg, 0, gap, gap);
            }
            else
            {
                blurImg = SliceImageBytThreshold(blurImg, i * gap, (i + 1) * gap, (i + 1) * gap);
            }
        }
        return blurImg;
    }

    /// <summary>
    /// 根据下限值筛选图像
    /// </summary>
    /// <param name="blurImg"></param>
    /// <param name="lowerb"></param>
    /// <param name="upperb"></param>
    /// <param name="val"></param>
    /// <returns></returns>
    public Mat SliceImageBytThreshold(Mat blurImg, int lowerb, int upperb, int val)
    {

        for (var i = 0; i < blurImg.width(); i++)
        {
            for (var j = 0; j < blurImg.height(); j++)
            {
                if (blurImg.get(j, i)[0] > lowerb && blurImg.get(j, i)[0] < upperb)
                {
                    // it比较类似一个迭代器，获取的相邻的元素，存取都是两个元素
                    blurImg.put(j, i, val);
                }
            }
        }
        return blurImg;
    }

    /// <summary>
    /// 将接收到的原生数据code转换为矩阵数据
    /// </summary>
    /// <param name="data">接收的整形数值</param>
    /// <param name="height">矩阵的行数</param>
    /// <param name="width">矩阵的列数</param>
    /// <returns></returns>
    public Mat SensorData2Mat(int[] data, int height, int width)
    {
        Mat mat = Mat.zeros(height, width, CvType.CV_32SC1);
        // Null when data holds fewer than Row*Col values or the grid is empty; extra values are
        // ignored.
        if (height * width > data.Length || height * width == 0)
        {
            return null;
        }
        // 归一化后再放大，先将int类型传入，以免原数据变化
        double[] normalized_data = new double[width * height];
        for (var i = 0; i < height * width; i++)
        {
            normalized_data[i] = data[i];
        }
        // Filled row by row: with 3 columns, data[4] lands at row 1, column 1, the same indexing
        // DoCollectChartData uses.
        mat.put(0, 0, normalized_data);
        return mat;
    }

    #region 

    /// <summary>
    /// 获取当前鼠标在屏幕上的坐标
    /// </summary>
    /// <returns>屏幕坐标</returns>
    private Vector2 GetCursorPos()
    {
        return Input.mousePosition;
    }

    /// <summary>
    /// 传入偏移获取当前鼠标在屏幕上的坐标
    /// </summary>
    /// <returns>屏幕坐标</returns>
    private Vector2 GetCursorPos(float offsetX, float offsetY)
    {
        Vector2 pos = Input.mousePosition;
        pos.x += offsetX;
        pos.y += offsetY;
        return pos;
    }

    private void GetValueFromImage(){
        // Adding half the size and flipping y turns the pivot-relative point into x from the left
        // edge and y down from the top, matching Mat rows when the pivot is centred.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(TipsArea, GetCursorPos(), Camera.main, out uiPos);
        Vector2 screenPos = uiPos;
        uiPos.x += TipsArea.rect.width/2;
        uiPos.y = TipsArea.rect.height/2 - uiPos.y;
        if(uiPos.x>0 && uiPos.x<TipsArea.rect.width){
            if(uiPos.y>0 && uiPos.y<TipsArea.rect.height){
                // 换算成格子坐标(行列), 边框上的点落在格子范围之外
                uiPos.x = (uiPos.x/TipsArea.rect.width*win.texture.width - boardWidth)*tmpMat.cols()/block.width;
                uiPos.y = (uiPos.y/TipsArea.rect.height*win.texture.height - boardHeight)*tmpMat.rows()/block.height;
                if(uiPos.x>=0 && uiPos.x<tmpMat.cols() && uiPos.y>=0 && uiPos.y<tmpMat.rows()){
                    // Raw value over 100, shown as volts to two decimals.
                    float val = (float)tmpMat.get(Mathf.FloorToInt(uiPos.y),Mathf.FloorToInt(uiPos.x))[0]/100;
                    ValueTip.SetActive(true);
                    ValueTip.GetComponent<RectTransform>().anchoredPosition = screenPos;
                    ValueTip.GetComponentInChildren<TextMeshProUGUI>().text = val.ToString("F2")+"V";
                    _clickAvailable = true;
                    return;
                }
            }
        }
        ValueTip.SetActive(false);
        _clickAvailable = false;
    }

    public void OnImageClick(){
        if(GlobalData.IsDataRefresh && _clickAvailable){
            Debug.Log("X : "+uiPos.x+", Y : "+uiPos.y+" "+blockWidth);
            int col = Mathf.FloorToInt(uiPos.x);
            int row = Mathf.FloorToInt(uiPos.y);
            // 画面上下左右都翻转过, 换回数据中的行列
            var clickPos = new Vector2Int(GlobalData.Row - 1 - row, GlobalData.Col - 1 - col);
            // A stored cell is removed on click, any other is added; past three the oldest is
            // dropped.
            int isContainIndex = -1;
            for (int i = 0; i < GlobalData.PlotPos.Count; i++)
            {
                if(GlobalData.PlotPos[i].Equals(clickPos)){
                    isContainIndex = i;
                }
            }
            if(isContainIndex!=-1){
                GlobalData.PlotPos.RemoveAt(isContainIndex);
            }
            else{
                GlobalData.PlotPos.Add(clickPos);
            }
            if(GlobalData.PlotPos.Count>3){
                GlobalData.PlotPos.RemoveAt(0);
            }
            Debug.Log(", Row : "+row+"Col : "+col+" SamePos : "+isContainIndex);
            DisplayPlot();
        }
    }

    /// <summary>
    /// Series i follows PlotPos[i]; series beyond the selection count are hidden.
    /// </summary>
    public void DisplayPlot(){
        for (int i = 0; i < Chart.series.Count; i++)
        {
            if(i<GlobalData.PlotPos.Count){
                Chart.SetSerieActive(Chart.series[i].serieName,true);
            }
            else{
                Chart.SetSerieActive(Chart.series[i].serieName,false);
            }
        }
    }

    public void DoCollectChartData(){
        for (int i = 0; i < GlobalData.PlotPos.Count; i++)
        {
            int rowPos = GlobalData.PlotPos[i].x;
            int colPos = GlobalData.PlotPos[i].y;
            // Reads the unflipped frame by row*Col+col, scaled by 1/100 like the tip.
            double value = GlobalData.data[rowPos*GlobalData.Col+colPos]/100.0;
            
            //过一段时间输出一个点，不要做密集的绘制
            if (UnityEngine.Time.frameCount % 2 == 0)
            {
                // Points are added on even frames only, x being half the frame count.
                Chart.AddData(Chart.series[i].serieName, (double)UnityEngine.Time.frameCount/2, value);
                // 预先设置的值不起作用，需要手动更改图表数据
                if (Chart.series[i].dataCount > GlobalData.PlotQueueCapacity)
                {
                    // Removing the first point after each add keeps a series at PlotQueueCapacity
                    // points at most.
                    Chart.series[i].RemoveData(0);
                }
            }
        }
    }
    #endregion
}
