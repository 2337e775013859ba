/*
 * Runs as a Windows service that, every 15 minutes, fetches current conditions and up to five days
 * of forecast for a zip code from an XML weather feed and writes them as name=value lines to
 * Substitute.val in a configured folder. OnStart first builds the event-log writer, then reads
 * OutputFolder and ZipCode from the registry into fields, and only then starts a timer whose
 * handler calls ReadFromWeatherFeedAndWriteINI, which depends on both fields. A failed fetch is
 * logged to the Application event log. Logging is silently skipped when the log could not be set
 * up.
 */
using System;
using System.Linq;
using System.ServiceProcess;

using System.Timers;
using System.Net;
using System.Xml.Linq;
using System.IO;

namespace MediaZoneWeatherService
{
    public class Service1 : ServiceBase
    {

        /// <summary>
        /// Created only after both registry values are found, and stays null otherwise, so in that
        /// case no fetch ever runs.
        /// </summary>
        private System.Timers.Timer timer = null;
        /// <summary>
        /// Null when event-log setup failed; both logging methods check for null and then do
        /// nothing.
        /// </summary>
        private System.Diagnostics.EventLog eventLog = null;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Read from the OutputFolder registry value, and created on demand before each write.
        /// </summary>
        private string outputFolder;
        /// <summary>
        /// Inserted as-is into the feed's query string as the location parameter.
        /// </summary>
        private string zipCode;

        public Service1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up logging first so the registry checks below can report problems. It returns early
        /// when either registry value is missing, leaving the service running without a timer.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Create logger:
            try
            {
                eventLog = new System.Diagnostics.EventLog();
                eventLog.Source = "MediaZoneWeatherService";
                eventLog.Log = "Application";
                eventLog.BeginInit();
                // Creating a new event source generally needs administrative rights. Any failure
                // in this block is caught and disables logging rather than stopping the service.
                bool sourceExists = System.Diagnostics.EventLog.SourceExists(eventLog.Source);
                if (!sourceExists)
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventLog.Source, eventLog.Log);
                }
                eventLog.EndInit();
            }
            catch
            {
                // Logging becomes a no-op, and OnStart still goes on to read the registry.
                eventLog = null;
            }

            // Reads from HKLM under the MediaZoneWeather service key; a missing key is handled the
            // same way as a missing OutputFolder value.
            Microsoft.Win32.RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\MediaZoneWeather");
            outputFolder = myKey == null ? null : (string)myKey.GetValue("OutputFolder");
            if (outputFolder == null)
            {
                this.LogError("The OutputFolder registry key is missing. This is required for the service to run.");
                return;
            }
            // myKey is non-null here, since a null key already gave a null outputFolder and
            // returned above.
            zipCode = (string)myKey.GetValue("ZipCode");
            if (zipCode == null)
            {
                this.LogError("The ZipCode registry key is missing. This is required for the service to run.");
                return;
            }

            timer = new System.Timers.Timer();
            // The timer repeats on each interval, so the first fetch happens only after the first
            // 15 minutes, not at start.
            timer.Interval = 900000; // 15 min.
            // Runs on a thread-pool thread. The handler catches anything the fetch method lets
            // through and logs it as information, so an exception never escapes the timer
            // callback.
            timer.Elapsed += delegate
            {
                try
                {
                    ReadFromWeatherFeedAndWriteINI();
                }
                catch (Exception ex)
                {
                    this.LogInformation(ex.ToString());
                }
            };
            timer.Start();
        }

        protected override void OnStop()
        {
        }

        /// <summary>
        /// Writes an information entry; any failure, including a null logger, is swallowed, so
        /// logging never throws to callers.
        /// </summary>
        public void LogInformation(String message)
        {
            try
            {
                if (eventLog != null)
                {
                    eventLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Information);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as LogInformation but writes the Error entry type.
        /// </summary>
        public void LogError(String message)
        {
            try
            {
                if (eventLog != null)
                {
                    eventLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Error);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Reads latest weather from web and writes Substitute.val file
        /// </summary>
        public void ReadFromWeatherFeedAndWriteINI()
        {
            // Everything from the request to the file write sits inside one try. Any network,
            // parse or missing-element failure ends the pass and logs only the exception message
            // as an error.
            try
            {
                // Read data from weather web service:
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://feeds.weatherfeed.example/weather.php?location=" + zipCode + "&verbose=true");
                req.Method = "GET";
                string result;
                // The whole body is read as text before the response is disposed, because parsing
                // happens only after this block.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    Stream receiveStream = resp.GetResponseStream();
                    StreamReader readStream = new StreamReader(receiveStream);
                    result = readStream.ReadToEnd();
                }

                // A body that is not well-formed XML throws here and ends the pass.
                XDocument xdoc = XDocument.Parse(result);

                // Every lookup below dereferences Element(...) directly, so a missing data,
                // current_condition or nearest_area element throws a NullReferenceException that
                // the outer catch logs.
                XElement data = xdoc.Element("data");

                string visibilityKilometers = data.Element("current_condition").Element("visibility").Value;
                // Converts kilometres to miles, truncating toward zero through the int cast: "10"
                // gives 6.21371 and is written as 6. float.Parse and ToString use the current
                // culture.
                string visibilityMiles = ((int)(float.Parse(visibilityKilometers) * 0.621371f)).ToString();

                // Pressure is divided by 10, so 1013 becomes 101.3. The US value converts that to
                // inches of mercury: 101.3 * 0.2952997 gives 29.91.
                string barometerMetric = (float.Parse(data.Element("current_condition").Element("pressure").Value) / 10f).ToString("0.0");
                string barometerUS = (float.Parse(data.Element("current_condition").Element("pressure").Value) / 10f * 0.2952997f).ToString("0.00");

                string temperatureCelcius = data.Element("current_condition").Element("temp_C").Value;
                string temperatureFahrenheit = data.Element("current_condition").Element("temp_F").Value;

                string windspeedMiles = data.Element("current_condition").Element("windspeedMiles").Value;
                // Converts miles per hour to knots: 10 mph gives 8.68976, written as 8.7.
                string windspeedKnots = (float.Parse(data.Element("current_condition").Element("windspeedMiles").Value) * 0.868976f).ToString("0.0");

                string winddirectionDegree = data.Element("current_condition").Element("winddirDegree").Value;
                string winddirection16Point = data.Element("current_condition").Element("winddir16Point").Value;

                string location = data.Element("nearest_area").Element("areaName").Value;

                // The section header starts the INI-style text, and each line after it is one
                // name=value pair.
                string fileContents = "[SUBSTITUTIONS]\n";
                
                fileContents += "Visibility Kilometers=" + visibilityKilometers + "\r\n";
                fileContents += "Visibility Miles=" + visibilityMiles + "\r\n";
                fileContents += "Barometer Metric=" + barometerMetric + "\r\n";
                fileContents += "Barometer US=" + barometerUS + "\r\n";
                fileContents += "Temperature Celsius=" + temperatureCelcius + "\r\n";
                fileContents += "Temperature Fahrenheit=" + temperatureFahrenheit + "\r\n";
                fileContents += "Wind Speed MPH=" + windspeedMiles + "\r\n";
                fileContents += "Wind Speed Knots=" + windspeedKnots + "\r\n";
                fileContents += "Wind Direction Degrees=" + winddirectionDegree + "\r\n";
                fileContents += "Wind Direction Compass=" + winddirection16Point + "\r\n";

                // Prefixes for the five day blocks. Today uses the empty prefix, so its keys carry
                // no day word, for example Humidity versus Tomorrow Humidity.
                string[] day = new string[]{"", "Tomorrow ", "Two Days After Today ", "Three Days After Today ", "Four Days After Today "};
                for (int i = 0; i < day.Length; i++)
                {
                    // These defaults are written when the feed has fewer weather elements than
                    // days, or when a day has no hourly element. Numeric fields default to "0" and
                    // the description to empty.
                    string maxTempMetric = "0";
                    string maxTempUS = "0";
                    string minTempMetric = "0";
                    string minTempUS = "0"; 
                    string humidity = "0";
                    string humidityMetric = "0";
                    string uvIndex = "0";
                    string windgustsMiles = "0";
                    string windgustsKMPH = "0";
                    string dewpointMetric = "0";
                    string dewpointUS = "0";
                    string weatherConditionDescription = "";
                    string precipitationMM = "0";
                    string visibility = "0";
                    string cloudCover = "0";
                    string heatIndexMetric = "0";
                    string heatIndexUS = "0";
                    string windchillMetric = "0";
                    string windchillUS = "0";
                    string feelslikeMetric = "0";
                    string feelslikeUS = "0";
                    string chanceofrain = "0";
                    string chanceofremdry = "0";
                    string chanceofwindy = "0";
                    string chanceofovercast = "0";
                    string chanceofsunshine = "0";
                    string chanceoffrost = "0";
                    string chanceofhightemp = "0";
                    string chanceoffog = "0";
                    string chanceofsnow = "0";
                    string chanceofthunder = "0";

                    XElement[] weatherElements = data.Elements("weather").ToArray();
                    // The i-th weather element under data is taken as day i, and any weather
                    // elements after the fifth are ignored.
                    XElement xweather = i < weatherElements.Length ? weatherElements[i] : null;
                    if (xweather != null)
                    {
                        maxTempMetric = xweather.Element("maxtempC").Value;
                        maxTempUS = xweather.Element("maxtempF").Value;
                        minTempMetric = xweather.Element("mintempC").Value;
                        minTempUS = xweather.Element("mintempF").Value;
                        uvIndex = xweather.Element("uvIndex").Value;
                        // Element returns only the first hourly child, so each day reports only
                        // that entry's values.
                        XElement hourly = xweather.Element("hourly");
                        if (hourly != null)
                        {
                            humidity = hourly.Element("humidity").Value;
                            // Scales humidity by a fixed factor and formats it to one decimal: 50
                            // becomes 11.3.
                            humidityMetric = (float.Parse(humidity) * 0.2264151f).ToString("0.0");
                            windgustsMiles = hourly.Element("WindGustMiles").Value;
                            windgustsKMPH = hourly.Element("WindGustKmph").Value;
                            dewpointMetric = hourly.Element("DewPointC").Value;
                            dewpointUS = hourly.Element("DewPointF").Value;
                            // Value joins all descendant text, so a description nested in child
                            // elements still comes out as text.
                            weatherConditionDescription = hourly.Element("weatherDesc").Value;
                            precipitationMM = hourly.Element("precipMM").Value;
                            visibility = hourly.Element("visibility").Value;
                            cloudCover = hourly.Element("cloudcover").Value;
                            heatIndexMetric = hourly.Element("HeatIndexC").Value;
                            heatIndexUS = hourly.Element("HeatIndexF").Value;
                            windchillMetric = hourly.Element("WindChillC").Value;
                            windchillUS = hourly.Element("WindChillF").Value;
                            feelslikeMetric = hourly.Element("FeelsLikeC").Value;
                            feelslikeUS = hourly.Element("FeelsLikeF").Value;
                            chanceofrain = hourly.Element("chanceofrain").Value;
                            chanceofremdry = hourly.Element("chanceofremdry").Value;
                            chanceofwindy = hourly.Element("chanceofwindy").Value;
                            chanceofovercast = hourly.Element("chanceofovercast").Value;
                            chanceofsunshine = hourly.Element("chanceofsunshine").Value;
                            chanceoffrost = hourly.Element("chanceoffrost").Value;
                            chanceofhightemp = hourly.Element("chanceofhightemp").Value;
                            chanceoffog = hourly.Element("chanceoffog").Value;
                            chanceofsnow = hourly.Element("chanceofsnow").Value;
                            chanceofthunder = hourly.Element("chanceofthunder").Value;
                        }
                    }

                    fileContents += day[i] + "Humidity=" + humidity + "\r\n";
                    fileContents += day[i] + "Humidity Metric=" + humidityMetric + "\r\n";
                    fileContents += day[i] + "Dewpoint Metric=" + dewpointMetric + "\r\n";
                    fileContents += day[i] + "Dewpoint US=" + dewpointUS + "\r\n";
                    fileContents += day[i] + "Max Temp Metric=" + maxTempMetric + "\r\n";
                    fileContents += day[i] + "Max Temp US=" + maxTempUS + "\r\n";
                    fileContents += day[i] + "Min Temp Metric=" + minTempMetric + "\r\n";
                    fileContents += day[i] + "Min Temp US=" + minTempUS + "\r\n";
                    fileContents += day[i] + "UV Index=" + uvIndex + "\r\n";
                    fileContents += day[i] + "Weather Description=" + weatherConditionDescription + "\r\n";
                    fileContents += day[i] + "Wind Gusts MPH=" + windgustsMiles + "\r\n";
                    fileContents += day[i] + "Wind Gusts KMPH=" + windgustsKMPH + "\r\n";
                    // Computed from the MPH string, so the default "0" gives 0.0. A non-numeric
                    // gust value throws and aborts the whole pass.
                    fileContents += day[i] + "Wind Gusts Knots=" + (float.Parse(windgustsMiles) * 0.868976f).ToString("0.0") + "\r\n";
                    fileContents += day[i] + "Precipitation MM=" + precipitationMM + "\r\n";
                    fileContents += day[i] + "Visibility=" + visibility + "\r\n";
                    fileContents += day[i] + "Cloud Cover=" + cloudCover + "\r\n";
                    fileContents += day[i] + "Heat Index Metric=" + heatIndexMetric + "\r\n";
                    fileContents += day[i] + "Heat Index US=" + heatIndexUS + "\r\n";
                    fileContents += day[i] + "Wind Chill Metric=" + windchillMetric + "\r\n";
                    fileContents += day[i] + "Wind Chill US=" + windchillUS + "\r\n";
                    fileContents += day[i] + "Feels like Metric=" + feelslikeMetric + "\r\n";
                    fileContents += day[i] + "Feels Like US=" + feelslikeUS + "\r\n";
                    fileContents += day[i] + "Chance of Rain=" + chanceofrain + "\r\n";
                    fileContents += day[i] + "Chance of Remaining Dry=" + chanceofremdry + "\r\n";
                    fileContents += day[i] + "Chance of Windy=" + chanceofwindy + "\r\n";
                    fileContents += day[i] + "Chance of Overcast=" + chanceofovercast + "\r\n";
                    fileContents += day[i] + "Chance of Sunshine=" + chanceofsunshine + "\r\n";
                    fileContents += day[i] + "Chance of Frost=" + chanceoffrost + "\r\n";
                    fileContents += day[i] + "Chance of High Temp=" + chanceofhightemp + "\r\n";
                    fileContents += day[i] + "Chance of Fog=" + chanceoffog + "\r\n";
                    fileContents += day[i] + "Chance of Snow=" + chanceofsnow + "\r\n";
                    fileContents += day[i] + "Chance of Thunder=" + chanceofthunder + "\r\n";
                }

                // Location is the last line and has no trailing line break.
                fileContents += "Location=" + location;

                // Does nothing when the folder already exists, and also creates any missing parent
                // folders.
                Directory.CreateDirectory(outputFolder);

                // Replaces any existing file with the full text.
                File.WriteAllText(outputFolder + "/Substitute.val", fileContents);
            }
            catch (Exception ex)
            {
                // Only the message is logged here, while the timer handler's catch logs the full
                // exception text.
                this.LogError("An error occurred reading from the weather feed or writing the file: " + ex.Message);
            }
        }

        /// <summary>
        /// Releases the component container created in InitializeComponent, then the base service
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name set here matches the name the installer registers for the service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "MediaZoneWeatherService";
        }
    }
}
