/*
 * Holds what is known about one ONVIF camera and chooses among its media profiles. Constructing a
 * camera stores its address and credentials, then at once asks the camera for its clock and keeps
 * the difference to local UTC in timeOffset. FillInitInfo empties the profile list and hands the
 * camera to BrilariaOnvif to fill it. Each profile scores itself with rank(), which walks a fixed
 * list of resolution intervals built around its model's minimum size, and CompareTo orders
 * profiles by that score so that sorting puts the best first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace WeldaVel
{
    public class BrilariaOnvifCamera
    {
        public string name = "";
        public string ip = "";
        public string deviceService = "";
        public string mediaService = "";
        public string ptzService = "";
        public string deviceIOService = "";
        /// <summary>
        /// -1 marks a port not given; the constructor always overwrites it.
        /// </summary>
        public int onvifPort = -1;

        public string user = "";
        public string password = "";

        /// <summary>
        /// Camera UTC clock minus this machine's UTC clock, taken once at construction; zero when
        /// the reply carries no date.
        /// </summary>
        public TimeSpan timeOffset;

        public bool authentication = false;

        public BrilariaOnvifProfileList profiles = new BrilariaOnvifProfileList();

        public int nRelayOutputs = 0;
        public string[] saDigitalInputs;
        public string[] saRelayOutputs;
        public BrilariaOnvifPreset[] m_presets;

        /// <summary>
        /// Returns only after a date-and-time request to the camera, passed the timeout
        /// OnvifStdOperations.dateAndTimeTimeoutSeconds.
        /// </summary>
        public BrilariaOnvifCamera(string sIP, int iPort, string sUser, string sPwd, bool bAuth)
        {
            this.ip = sIP;
            this.onvifPort = iPort;

            this.user = sUser;
            this.password = sPwd;
            this.authentication = bAuth;

            this.initTimeOffset();
        }

        private void initTimeOffset()
        {
            Onvif.OnvifStdOperations onvifOperations = new Onvif.OnvifStdOperations();
            // Authentication is switched off for this one request and set back to the value the
            // constructor was given afterwards.
            bool bAuth = this.authentication;
            this.authentication = false;
            string xmlResponse;
            onvifOperations.GetDateAndTime(this, Onvif.OnvifStdOperations.dateAndTimeTimeoutSeconds, out xmlResponse);

            // xmlResponse must be non-null here, since IndexOf is called on it directly; a reply
            // without the LocalDateTime element leaves the offset at zero.
            if (xmlResponse.IndexOf("tt:LocalDateTime") != -1)
            {
                // Text ahead of the first '<' is dropped so LoadXml sees the document start and
                // does not fail on it.
                string formatedResponse = xmlResponse.Remove(0, xmlResponse.IndexOf("<"));
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(formatedResponse);

                XmlNodeList listDate = doc.GetElementsByTagName("tt:UTCDateTime");
                string dateStr = "";
                // Collects the grandchildren of each UTCDateTime in document order, padding
                // one-digit values with a zero, so an hour of 9 and a minute of 5 become 09 and
                // 05.
                foreach (XmlNode nodeDate in listDate)
                {
                    foreach (XmlNode nodeTime in nodeDate.ChildNodes)
                        foreach (XmlNode item in nodeTime.ChildNodes)
                        {
                            if (item.InnerText.Length < 2)
                                dateStr += "0";

                            dateStr += item.InnerText;
                        }
                }

                // The format expects the time group (hour, minute, second) before the date group
                // (year, month, day); another order or a missing field makes ParseExact throw.
                DateTime camDate = DateTime.ParseExact(dateStr, "HHmmssyyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                // Positive when the camera runs ahead: a camera five seconds fast gives +00:00:05.
                this.timeOffset = camDate.Subtract(DateTime.UtcNow);
            }
            else
            {
                this.timeOffset = TimeSpan.Zero;
            }

            this.authentication = bAuth;
        }

        /// <summary>
        /// After the call the list holds only what FillInfoFromCapabilites adds.
        /// </summary>
        public void FillInitInfo()
        {
            BrilariaOnvif brilariaOnvif = new BrilariaOnvif();
            this.profiles.Clear();
            brilariaOnvif.FillInfoFromCapabilites(this);
        }

        public override String ToString()
        {
            return this.ip + " (" + this.name + ")";
        }
    }

    public class BrilariaOnvifPreset
    {
        public string m_sPresetToken;
        public string m_sName;
        public string m_sProfileToken;

        public BrilariaOnvifPreset(string presetToken, string name, string profileToken)
        {
            this.m_sPresetToken = presetToken;
            this.m_sName = name;
            this.m_sProfileToken = profileToken;
        }

        public override string ToString()
        {
            return this.m_sName;
        }
    }

    /// <summary>
    /// width, height, fps, port and order default to -1; CompareTo treats -1 width or height as
    /// unknown, and rank treats any non-positive size as worst.
    /// </summary>
    public class BrilariaOnvifProfile : IComparable
    {
        public string token = "";
        public string url = "";
        public int width = -1;
        public int height = -1;
        public int fps = -1;
        public int port = -1;
        public int order = -1;
        /// <summary>
        /// Selects the minimum size rank() reads from BrilariaChannelSize; setModelToProfiles on
        /// the list sets it for every profile.
        /// </summary>
        public BrilariaChannelType model = BrilariaChannelType.S_DN;

        public override string ToString()
        {
            return "Token: " + this.token + "\nURL: " + this.url + "\nPort: " + this.port + "\nOrder: " + this.order + "\n";
        }

        public int resolution()
        {
            return this.width * this.height;
        }

        /// <summary>
        /// Lower is better: each interval tried before the first match adds 100, and the match adds
        /// an area penalty of 0 to 10 plus an aspect penalty of 0 to 1. For 1920x1080, assuming the
        /// model minimum lies below 1280x960 and differs from 1920x1080, intervals 0 to 3 miss
        /// (400) and the last matches with about 1.87 plus 0.02, giving about 401.89.
        /// </summary>
        public double rank()
        {
            if (this.width <= 0 || this.height <= 0)
                return double.MaxValue;

            // Throws KeyNotFoundException if the model has no entry in BrilariaChannelSize.
            var minValues = BrilariaDefintions.BrilariaChannelSize[this.model];
            double minWidthValue = minValues.Item1, minHeightValue = minValues.Item2;

            // Tried in this order, and only the first match counts: exactly the minimum; minimum
            // to 640x360; minimum to 1280x960; anything up to 640x360; 1280x960 to 3840x2160.
            List<ResolutionInterval> resolutionIntervals = new List<ResolutionInterval>();
            resolutionIntervals.Add(new ResolutionInterval(minWidthValue, minHeightValue));
            resolutionIntervals.Add(new ResolutionInterval(minWidthValue, minHeightValue, 640, 360));
            resolutionIntervals.Add(new ResolutionInterval(minWidthValue, minHeightValue, 1280, 960));
            // A 0x0 high corner gives a high area of 0, not -1, so this interval accepts every
            // area from 0 up to 640*360 rather than one exact value.
            resolutionIntervals.Add(new ResolutionInterval(640, 360, 0, 0));
            resolutionIntervals.Add(new ResolutionInterval(1280, 960, 3840, 2160));

            double currentArea = this.width * this.height;
            double rank = 0; // lower is better

            foreach (var interval in resolutionIntervals)
            {
                if (interval.isAreaInInterval(currentArea))
                {
                    // Only the exact-minimum interval lacks an upper corner; its penalty is just
                    // the distance from the minimum's aspect ratio.
                    if (interval.IntervalHighArea < 0)
                    {
                        var penaltyForAspectRatios = this.penalizeAspectRatio(
                            this.width,
                            this.height,
                            interval.IntervalLowWidth,
                            interval.IntervalLowHeight
                        );
                        rank += penaltyForAspectRatios;
                    }
                    else
                    {
                        var penalty = this.penalizeArea(currentArea, interval.IntervalLowArea, interval.IntervalHighArea);
                        var penaltyForAspectRatios = this.penalizeAspectRatio(
                            this.width,
                            this.height,
                            interval.IntervalLowWidth,
                            interval.IntervalLowHeight,
                            interval.IntervalHighWidth,
                            interval.IntervalHighHeight
                        );
                        rank += (penalty + penaltyForAspectRatios);
                    }

                    break;
                }
                else
                {
                    rank += 100;
                }
            }

            // if none of the intervals is suited, use old method
            if (rank == 100 * resolutionIntervals.Count)
            {
                // Reached only when all five intervals miss; interval 3 catches every area up to
                // 230400, so the pixel count returned here is larger and ranks behind any matched
                // profile, whose score stays near 411 at most.
                return this.resolution();
            }

            return rank;
        }

        /// <summary>
        /// Sorting puts the lowest rank first; a null argument sorts ahead of this profile.
        /// </summary>
        public int CompareTo(object obj)
        {
            // if unknown, it's the worst choice always
            if (this.width == -1 || this.height == -1)
                return 1;

            if (obj == null)
                return 1;

            BrilariaOnvifProfile other = obj as BrilariaOnvifProfile;
            // if unknown, it's the worst choice always
            if (other.width == -1 || other.height == -1)
                return -1;

            // At this point, the size is always declared
            // Better quality means lower return (-1 is better)
            return this.rank().CompareTo(other.rank());
        }

        /// <summary>
        /// Separate from rank: the area must lie between 460x360 and 720x576 when isDaviweMini is
        /// set, otherwise between 460x360 and 1280x960. 640x480 (307200) passes both; 1280x720
        /// (921600) passes only the wider window.
        /// </summary>
        public bool canBeRecommended(bool isDaviweMini)
        {
            // if unknown, it's the worst choice always
            if (this.width <= 0 || this.height <= 0)
                return false;

            ResolutionInterval interval = null;

            if (isDaviweMini)
            {
                interval = new ResolutionInterval(460, 360, 720, 576);
            }
            else
            {
                interval = new ResolutionInterval(460, 360, 1280, 960);
            }

            return interval.isAreaInInterval(this.width * this.height);
        }

        /// <summary>
        /// Both sides non-zero give width/height; exactly one zero gives double.MaxValue so the
        /// penalty saturates; both zero give 1.
        /// </summary>
        private double calculateApectRatio(double width, double height)
        {
			if (height != 0 && width != 0)
			{
				return width / height;
			}

			if (width == 0 && height != 0 || width != 0 && height == 0)
			{
				return double.MaxValue;
			}

			return 1;
        }

        /// <summary>
        /// Height is taken as a straight line in width from the low corner to the high corner, and
        /// the point on it whose width times height equals area gives the ratio. For area 1920*1080
        /// in 1280x960..3840x2160: a = 0.46875, b = 360, width about 1754, height about 1182, ratio
        /// about 1.48.
        /// </summary>
        private double calculateDesiredAspectRatioOfAreaInInterval(double area, double intervalLowWidth, double intervalLowHeight, double intervalHighWidth, double intervalHighHeight)
        {
            /**
             * This function returns that aspect ratio that the resolution with the given 'area' has to fulfill in order
             * to neither exceed the upper defined limits of the interval (the high width and the high height), nor be lower than
             * the lower defined limits of the interval (the low width and the low height)
             */
            double intervalWidth, intervalHeight;

            // y = a*x + b
            double a = (intervalHighHeight - intervalLowHeight) / (intervalHighWidth - intervalLowWidth);
            double b = intervalHighHeight - a * intervalHighWidth;

            // Equal heights are handled before the quadratic branch, where a = 0 would divide by
            // zero; the division computing a above cannot throw because these are doubles.
            if(intervalHighHeight == intervalLowHeight) {
                intervalHeight = intervalLowHeight;
                intervalWidth = area / intervalHeight;
            } else if(intervalHighWidth == intervalLowWidth) {
                intervalWidth = intervalLowWidth;
                intervalHeight = area / intervalWidth;
            } else {
                // x*y = A
                // A = a * x^2 + b * x
                // x = (-b +- sqrt(b^2+4*A*a))/(2a)
                double w1 = (-b + Math.Sqrt(Math.Pow(b, 2) + 4 * area * a)) / (2 * a);
                double w2 = (-b - Math.Sqrt(Math.Pow(b, 2) + 4 * area * a)) / (2 * a);

                // With a and area positive the two roots have opposite signs, so the larger is the
                // only positive width.
                intervalWidth = Math.Max(w1, w2);
                intervalHeight = a * intervalWidth + b;
            }

            return this.calculateApectRatio(intervalWidth, intervalHeight);
        }

        /// <summary>
        /// A -1 high side means no upper corner, so the target is the low corner's own ratio. The
        /// squared difference is capped at 5 and divided by 5, giving 0 to 1: 16:9 against 4:3
        /// differs by about 0.444, squared 0.198, penalty about 0.04.
        /// </summary>
        private double penalizeAspectRatio(double width, double height, double intervalLowWidth, double intervalLowHeight, double intervalHighWidth = -1, double intervalHighHeight = -1)
        {
            double desiredAspectRatio;

            if (intervalHighWidth == -1 || intervalHighHeight == -1)
            {
                desiredAspectRatio = this.calculateApectRatio(intervalLowWidth, intervalLowHeight);
            }
            else
            {
                desiredAspectRatio = calculateDesiredAspectRatioOfAreaInInterval(width * height, intervalLowWidth, intervalLowHeight, intervalHighWidth, intervalHighHeight);
            }

            double actualAspectRatio = this.calculateApectRatio(width, height);

            return Math.Min(Math.Pow(desiredAspectRatio - actualAspectRatio, 2), 5) / 5;
        }

        /// <summary>
        /// Place of val between min and max on a 0 to 10 scale; Abs keeps it positive when min
        /// exceeds max.
        /// </summary>
        private double getRateOfTenOfRange(double val, double min, double max)
        {
            return Math.Abs((val - min) / (max - min)) * 10;
        }

        /// <summary>
        /// Square roots compare linear size rather than pixel count: 1920x1080 in
        /// 1280x960..3840x2160 gives 1440 between about 1108.5 and 2880, so (1440 - 1108.5) /
        /// 1771.5 * 10 is about 1.87.
        /// </summary>
        private double penalizeArea(double area, double intrervalLowArea, double intrervalHighArea)
        {
            double root_area = Math.Sqrt(area);
            double root_interval_low_area = Math.Sqrt(intrervalLowArea);
            double root_interval_high_area = Math.Sqrt(intrervalHighArea);

            double rate_of_ten = this.getRateOfTenOfRange(root_area, root_interval_low_area, root_interval_high_area);

            return rate_of_ten;
        }

        /// <summary>
        /// An area range set by two corners; a -1 high corner makes it match one exact area, and
        /// the setters keep both areas in step with the corners.
        /// </summary>
        private class ResolutionInterval
        {
            private double intervalLowWidth;
            private double intervalLowHeight;
            private double intervalHighWidth;
            private double intervalHighHeight;

            private double intervalLowArea;
            private double intervalHighArea;

            public ResolutionInterval(double intervalLowWidth, double intervalLowHeight, double intervalHighWidth = -1, double intervalHighHeight = -1)
            {
                this.intervalLowWidth = intervalLowWidth;
                this.intervalLowHeight = intervalLowHeight;
                this.intervalHighWidth = intervalHighWidth;
                this.intervalHighHeight = intervalHighHeight;

                this.setIntervalLowArea();
                this.setIntervalHighArea();
            }

            public double IntervalLowWidth
            {
                get { return this.intervalLowWidth; }
                set
                {
                    this.intervalLowWidth = value;
                    this.setIntervalLowArea();
                }
            }

            public double IntervalLowHeight
            {
                get { return this.intervalLowHeight; }
                set
                {
                    this.intervalLowHeight = value;
                    this.setIntervalLowArea();
                }
            }

            public double IntervalHighWidth
            {
                get { return this.intervalHighWidth; }
                set
                {
                    this.intervalHighWidth = value;
                    this.setIntervalHighArea();
                }
            }

            public double IntervalHighHeight
            {
                get { return this.intervalHighHeight; }
                set
                {
                    this.intervalHighHeight = value;
                    this.setIntervalHighArea();
                }
            }

            public double IntervalLowArea
            {
                get { return this.intervalLowArea; }
            }

            public double IntervalHighArea
            {
                get { return this.intervalHighArea; }
            }

            private void setIntervalLowArea()
            {
                if (this.intervalLowWidth < 0 || this.intervalLowHeight < 0)
                {
                    intervalLowArea = -1;

                    return;
                }

                this.intervalLowArea = this.intervalLowWidth * this.intervalLowHeight;
            }

            private void setIntervalHighArea()
            {
                if (this.intervalHighWidth < 0 || this.intervalHighHeight < 0)
                {
                    this.intervalHighArea = -1;

                    return;
                }

                this.intervalHighArea = this.intervalHighWidth * this.intervalHighHeight;
            }

            public bool isAreaInInterval(double area)
            {
                if (this.intervalHighArea < 0)
                {
                    return area == this.intervalLowArea;
                }

                // Either bound may be the larger, since the model minimum can exceed the fixed
                // corner it is paired with.
                return (this.intervalLowArea <= area && area <= this.intervalHighArea) || (this.intervalLowArea >= area && area >= this.intervalHighArea);
            }
        }
    }
}
