// Stand-in for XCharts (XCharts.Runtime): a line chart keeping each series' points and active flag.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XCharts.Runtime
{
    public class Serie
    {
        public string serieName;
        public bool show = true;
        internal readonly List<double[]> data = new List<double[]>();
        public int dataCount => data.Count;
        public void RemoveData(int index) { data.RemoveAt(index); }
    }

    public class LineChart : MonoBehaviour
    {
        public List<Serie> series = new List<Serie>();

        internal override string State => string.Join("; ", series.Select(s =>
            $"{s.serieName} {(s.show ? "on" : "off")}, {s.dataCount} points" + (s.dataCount > 0 ? $", last {s.data.Last()[1]}" : "")));

        public void SetSerieActive(string serieName, bool active) { series.First(s => s.serieName == serieName).show = active; }
        /// <summary>
        /// An unmatched series name throws here; XCharts adds nothing and returns null.
        /// </summary>
        public void AddData(string serieName, double xValue, double yValue) { series.First(s => s.serieName == serieName).data.Add(new[] { xValue, yValue }); }
    }
}
