/*
 * Reads cluster ids from SQL Server and draws charts of box data into PNG files, then writes HTML
 * pages that link those charts. The SQL text, the time range, the window length and the chart size
 * all come from app settings. For each cluster, the range from StartTime to EndTime is cut into
 * DayStep-day windows. Each window gets one ZedGraph pane with one curve per box, saved as
 * GraphLoc/Group<id>/<start>.png. After all charts exist, a top Link.Html lists the clusters, and
 * every subfolder of GraphLoc gets a Default.Html showing its PNGs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using ZedGraph;
using System.Drawing;
using System.IO;
using System.Configuration;
using System.Globalization;

namespace BrazilPhoenixValidation
{
    class Program
    {
        /// <summary>
        /// ConnString and GraphLoc must be present; GraphLoc is also read again from settings when
        /// the images are saved.
        /// </summary>
        static void Main(string[] args)
        {
            string connectionString = ConfigurationManager.AppSettings["ConnString"];
            string graphLoc = ConfigurationManager.AppSettings["GraphLoc"];
            BrazilTimeValidator validator = new BrazilTimeValidator(connectionString, graphLoc);
            validator.Go();
        }
    }

    /// <summary>
    /// Box ids cycle through eight colours and ten symbols, so colour and symbol repeat on
    /// different periods. For example, box 13 gets 13 % 8 = 5, which is Purple, and 13 % 10 = 3,
    /// which is Circle.
    /// </summary>
    class CurveProperties
    {
        public static Color GetChartColor(int index)
        {
            switch (index % 8)
            {
                case 0:
                    return Color.Blue;
                case 1:
                    return Color.Red;
                case 2:
                    return Color.Green;
                case 3:
                    return Color.Orange;
                case 4:
                    return Color.Brown;
                case 5:
                    return Color.Purple;
                case 6:
                    return Color.Cyan;
                case 7:
                    return Color.Gray;
            }
            // Reached only for a negative index, because C# % keeps the sign and -3 % 8 is -3.
            return Color.Blue;
        }
        public static SymbolType GetSymbolType(int index)
        {
            switch (index % 10)
            {
                case 0:
                    return SymbolType.Square;
                case 1:
                    return SymbolType.Diamond;
                case 2:
                    return SymbolType.Triangle;
                case 3:
                    return SymbolType.Circle;
                case 4:
                    return SymbolType.XCross;
                case 5:
                    return SymbolType.Plus;
                case 6:
                    return SymbolType.Star;
                case 7:
                    return SymbolType.TriangleDown;
                case 8:
                    return SymbolType.HDash;
                case 9:
                    return SymbolType.VDash;
            }
            return SymbolType.UserDefined;
        } 
    }
    /// <summary>
    /// Collects every box's curve for one cluster and one period on a single pane; ymin and ymax
    /// span all curves added so far.
    /// </summary>
    class ClusterValidationPlot
    {
        public ClusterValidationPlot(short clusterid,DateTime dt1,DateTime dt2)
        {
            this.clusterid = clusterid;
            myPane = new GraphPane();
            // Width and Height are parsed with the current culture, and a missing setting makes
            // float.Parse throw.
            myPane.Rect = new RectangleF(0, 0,
               float.Parse(ConfigurationManager.AppSettings["Width"]),
               float.Parse(ConfigurationManager.AppSettings["Height"]));
            this.dt1 = dt1;
            this.dt2 = dt2;
            string titleString= 
                    "Cluster : " +
                    clusterid.ToString() + ", Period : " +
                    dt1.ToShortDateString() + "-" + dt2.ToShortDateString();
             
            myPane.Title.Text = titleString;

            // The bounds start inverted, so the first value read replaces both.
            ymin = double.MaxValue;
            ymax = double.MinValue;
        }
        /// <summary>
        /// Opens its own connection for each box and closes it in finally even when the query
        /// fails.
        /// </summary>
        public void AddToPlot(short boxid, string connstr)
        {
            SqlConnection conn = new SqlConnection(connstr);
            try
            {
                conn.Open();
                string command = ConfigurationManager.AppSettings["GetBoxData"];
                // Values are spliced into the configured SQL as text, so the query's placeholders
                // must be written so that a bare number and a date string form valid SQL.
                // The dates are written as yyyyMMdd, which SQL Server reads alike in every language.
                command = command.Replace("@boxid", boxid.ToString());
                command = command.Replace("@dt1", dt1.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                command = command.Replace("@dt2", dt2.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                SqlCommand cmd = new SqlCommand(command, conn);
                SqlDataReader rdr = cmd.ExecuteReader();
                // A box with no rows in the window adds no curve and leaves the y range unchanged.
                if (rdr.HasRows) AddCurve(boxid, rdr);
            }
            catch (SqlException e)
            {
                Console.Out.WriteLine(e.ToString());
            }
            finally
            {
                conn.Close();
            }
        }
        /// <summary>
        /// Column 0 must read as a DateTime and column 1 as a double; any other type throws inside
        /// the loop, which is logged below and the curve is not added. Values read before the throw
        /// have already widened ymin and ymax.
        /// </summary>
        public void AddCurve(short boxid, SqlDataReader rdr)
        {
            try
            {
                PointPairList list = new PointPairList();
                while (rdr.Read())
                {
                    DateTime dt = rdr.GetDateTime(0);
                    double val = rdr.GetDouble(1);
                    
                    list.Add(new XDate(dt), val);
                    
                    // Keeping the extremes across calls lets the y axis fit every box on the pane,
                    // not only the last one.
                    if (val < ymin) ymin = val;
                    if (val > ymax) ymax = val;
                }

                Color color = CurveProperties.GetChartColor(boxid);
                SymbolType symbol = CurveProperties.GetSymbolType(boxid);
                LineItem myCurve = myPane.AddCurve(boxid.ToString(), list, color, symbol);
                myPane.XAxis.Type = AxisType.Date;
                // The fixed limits set after this call replace the computed range, so the x axis
                // always spans the whole window, even where data is sparse.
                myPane.AxisChange();
                myCurve.Symbol.Fill = new Fill(Color.FromArgb(185, 205, 209));
                myCurve.Symbol.Size = 5;
                myCurve.Line.Width = 1.0f;

                myPane.XAxis.Scale.Min = new XDate(dt1);
                myPane.XAxis.Scale.Max = new XDate(dt2);
                myPane.YAxis.Scale.Min = ymin;
                myPane.YAxis.Scale.Max = ymax;
                
                myPane.XAxis.MajorGrid.IsVisible = true;
                myPane.XAxis.MinorGrid.IsVisible = true;
                myPane.Legend.Border.IsVisible = false;
                myPane.Border.IsVisible = false;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Renders the pane at the Rect size set in the constructor and writes it as PNG; an
        /// existing file is replaced.
        /// </summary>
        public void SaveImage(string fname)
        {
            myPane.GetImage().Save(fname,System.Drawing.Imaging.ImageFormat.Png);
        }
        short clusterid;
        DateTime dt1, dt2;
        double ymin, ymax;
        GraphPane myPane;
    }
    /// <summary>
    /// HTML fragments; the cluster links open in a frame or window named plot.
    /// </summary>
    class HtmlCode 
    {
        public const string topPart = 
            @"<html>
                                    <head>
                                        <title>Untitled Page</title>
                                     </head>
                                    <body>
                                    <table align=""center"">";
        public const string bottomPart = @"</table>    
                                    </body>
                                    </html>";
        public const string imgRowOpen = "<tr><td><img src=\"";
        public const string imgRowClose = "\" /></td></tr>";

        public const string hrefRowOpen = "<td><a href=\"";
        public const string hrefTarget = "\" target =\"plot\">";
        public const string hrefRowClose = "</a></td>";
    }
    class BrazilTimeValidator
    {
        public BrazilTimeValidator(string connString,string graphLoc)
        {
            this.connString = connString;
            this.graphLoc = graphLoc;
        }
        /// <summary>
        /// Charts are built first and the HTML afterwards. A SqlException here skips GenerateHTML,
        /// while other exceptions are not caught.
        /// </summary>
        public void Go()
        {
            
            try
            {
                SqlConnection conn = new SqlConnection(connString);
                conn.Open();
                string command = ConfigurationManager.AppSettings["GetClusters"];
                SqlCommand cmd = new SqlCommand(command, conn);
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    short id = rdr.GetInt16(0);
                    // Runs while this reader is still open; each step opens separate connections,
                    // so this connection is not shared.
                    ValidateCluster(id);

                }
                conn.Close();                
                // Run after all images are saved, so the folder listing includes them.
                GenerateHTML();
            }
            catch (SqlException e)
            {
                Console.Out.WriteLine(e.ToString());
            }

        }
        /// <summary>
        /// Windows advance by DayStep from StartTime until a start reaches EndTime, so the last
        /// window can run past EndTime. With a nine-day range and a step of 7, the loop makes two
        /// windows, the second ending five days after EndTime. DayStep must be positive, or dt
        /// never advances.
        /// </summary>
        public void ValidateCluster(short clusterid)
        {
            DateTime dt1 = DateTime.Parse(ConfigurationManager.AppSettings["StartTime"]);
            DateTime dt2 = DateTime.Parse(ConfigurationManager.AppSettings["EndTime"]);
            DateTime dt=dt1;
            while (dt.CompareTo(dt2)<0)
            {
                short dayStep=short.Parse(ConfigurationManager.AppSettings["DayStep"]);
                ValidateTimePeriod(clusterid, dt, dayStep);
                dt=dt.AddDays(dayStep);
            }
        }
        public void ValidateTimePeriod(short clusterid, DateTime dt1, short dayStep)
        {

            // Only the day part of each bound reaches the query, through the yyyyMMdd form in
            // AddToPlot.
            DateTime dt2 = dt1.AddDays(dayStep);
            ClusterValidationPlot plot = new ClusterValidationPlot(clusterid, dt1, dt2);
            SqlConnection conn = new SqlConnection(connString);
            try
            {
                conn.Open();
                string command = ConfigurationManager.AppSettings["GetBoxWithinCluster"];
                // The cluster id is spliced into the SQL text as a bare number.
                command = command.Replace("@clusterid", clusterid.ToString());
                SqlCommand cmd = new SqlCommand(command, conn);
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    short boxid = rdr.GetInt16(0);
                    // Each box opens its own connection while this reader stays open.
                    plot.AddToPlot(boxid, connString);

                }
                string fname = ConfigurationManager.AppSettings["GraphLoc"];
                // The Group folder is made if it is missing, as the save does not create it.
                fname = fname + "Group" + clusterid.ToString() + "/";
                Directory.CreateDirectory(fname);
                // Files are named by the window's start day, so rerunning a window overwrites its
                // image.
                fname=fname + String.Format("{0:yyyy-MM-dd}",dt1) + ".png";
                plot.SaveImage(fname);
            }
            catch (SqlException e)
            {
                Console.Out.WriteLine(e.ToString());
            }
            finally
            {
                conn.Close();
            }
        }
        /// <summary>
        /// Writes the index first, then one image page per subfolder of graphLoc. Each page names
        /// files relative to itself, so the folder tree can be moved as a whole.
        /// </summary>
        public void GenerateHTML()
        {
            DirectoryInfo dir = new DirectoryInfo(graphLoc);
            // The file is created before the query; on a SqlException the link row stays empty but
            // the page is still completed.
            StreamWriter sw = new StreamWriter(graphLoc + @"Link.Html");
            string sstream = HtmlCode.topPart;
            sstream += "\n<tr>\n";
            try
            {
                SqlConnection conn = new SqlConnection(connString);
                conn.Open();
                string command = ConfigurationManager.AppSettings["GetClusters"];
                SqlCommand cmd = new SqlCommand(command, conn);
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    short id = rdr.GetInt16(0);
                    sstream += HtmlCode.hrefRowOpen;
                    // The link points to the page that the loop below creates in each Group
                    // folder.
                    sstream += @"Group"+id.ToString()+@"/Default.Html";
                    sstream += HtmlCode.hrefTarget;
                    sstream += "[" + id.ToString() + "]";
                    sstream += HtmlCode.hrefRowClose;
                    sstream += "\n";

                }
                conn.Close();
            }
            catch (SqlException e)
            {
                Console.Out.WriteLine(e.ToString());
            }
            sstream += "</tr>";
            // BoxClusters.csv is only linked here and must already sit in graphLoc.
            sstream += "\n<tr><td colspan=\"19\"><a href=\"BoxClusters.csv\" target=\"_blank\"> Group Definitions </a></td></tr>";
            sstream += HtmlCode.bottomPart;
            sw.WriteLine(sstream);
            sw.Close();


            // Every subfolder gets a page, whether or not it came from a Group run.
            DirectoryInfo[] dirs = dir.GetDirectories();
            foreach (DirectoryInfo d in dirs)
            {
                 // graphLoc is also joined without a separator elsewhere, so it must end with a
                 // path separator. The extra slash here gives a doubled separator, which
                 // Windows and Linux accept.
                 string dirname = graphLoc +@"/"+ d.Name + @"/";
                string[] imgs = Directory.GetFiles(dirname);
                StreamWriter sw2 = new StreamWriter(dirname + "Default.Html");
                string sstream2 = HtmlCode.topPart;
                foreach (string img in imgs)
                {
                    // This is a case-sensitive substring test on the full path; it keeps out the
                    // folder's own Default.Html.
                    if (!img.Contains("png")) continue;
                    sstream2 += HtmlCode.imgRowOpen;
                    // Only the bare file name is written, because the page sits in the same folder
                    // as the images.
                    sstream2 += Path.GetFileName(img);
                    sstream2 += HtmlCode.imgRowClose;
                    sstream2 += "\n";
                }
                sstream2 += HtmlCode.bottomPart;
                sw2.WriteLine(sstream2);
                sw2.Close();

            }
        }
        /// <summary>
        /// Both are set once in the constructor; graphLoc is read only by GenerateHTML.
        /// </summary>
        string connString;
        string graphLoc;


    }

}
