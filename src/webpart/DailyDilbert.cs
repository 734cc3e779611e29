/*
 * Renders a web part that shows a daily comic strip image, configured through personalizable
 * properties and a pipe-separated options string. Inside a sandboxed app domain it emits only a
 * cropped iframe. Otherwise it fetches a remote resource over HTTP, extracts an image address from
 * the response, optionally downloads that image into this server's _layouts folder, and keeps the
 * resulting address in the ASP.NET application cache for later renders. Markup is accumulated into
 * a string and written once at the end, followed by optional CSS and a trace list that the query
 * string or options can turn on.
 */
using Microsoft.SharePoint;

using System;
using System.Data.SqlClient;
using System.Net;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Drawing;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace DilbertWebpart
{
    /// <summary>
    /// Properties are edited through the custom editor part and the standard tool pane; all
    /// settings live in the protected fields below, so rendering depends only on these fields and
    /// the current request.
    /// </summary>
    public class DailyDilbert : WebPart
    {

        /// <summary>
        /// Cache lifetime in hours, counted from midnight of the current day; 0 disables caching
        /// and purges the shared entry on the next render.
        /// </summary>
        protected int _CacheDuration = 24;
        protected int _HttpTimeout = 30; //in seconds
        protected bool _CenterImage = false;
        protected bool _UseSSL = false;
        /// <summary>
        /// Pipe-separated key=value pairs such as width=400|tls=1, parsed on every render; unknown
        /// keys are ignored.
        /// </summary>
        protected string _Options = "";

        [WebBrowsable(true), Personalizable(), WebDisplayName("Cache Retention Time"), WebDescription("Enter the cache retention time in hours")]
        public int CacheDuration { get { return _CacheDuration; } set { _CacheDuration = value; } }

        [WebBrowsable(true), Personalizable(), WebDisplayName("Web Service Timeout (sec)"), WebDescription("Enter the max. web service timeout in seconds")]
        public int HttpTimeout { get { return _HttpTimeout; } set { _HttpTimeout = value; } }

        [WebBrowsable(true), Personalizable(), WebDisplayName("Center Dilbert"), WebDescription("Horizontally center the image in the available space")]
        public bool CenterImage { get { return _CenterImage; } set { _CenterImage = value; } }

        [WebBrowsable(true), Personalizable(), WebDisplayName("Use SSL"), WebDescription("Use SSL (https:) to fetch the image")]
        public bool UseSSL { get { return _UseSSL; } set { _UseSSL = value; } }

        [WebBrowsable(true), Personalizable(), WebDisplayName("Options"), WebDescription("Enter additional web part options as needed")]
        public string Options { get { return _Options; } set { _Options = value; } }



        public override EditorPartCollection CreateEditorParts()
        {

            // The single editor is wrapped in a collection, and suffixing the web part ID keeps
            // editor IDs unique when several instances share a page.
            System.Collections.ArrayList EditorParts = new System.Collections.ArrayList();
            MyEditor oEditorPart = new MyEditor();
            oEditorPart.ID = this.ID + "_editorPart";
            EditorParts.Add(oEditorPart);

            return new EditorPartCollection(EditorParts);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Sandboxed execution is detected by the app domain name; that path has no application
            // cache or central app settings, so it takes the iframe branch below.
            bool sandbox = AppDomain.CurrentDomain.FriendlyName.Contains("Sandbox");

            string l = "";
            string trc = "";
            // AETrace=1 enables the trace list; AETrace=2 also enables it and additionally dumps
            // the raw fetched response into a textarea.
            bool trace = System.Web.HttpContext.Current.Request.QueryString["AETrace"]=="1";
            bool trace2 = System.Web.HttpContext.Current.Request.QueryString["AETrace"] == "2";
            if (trace2) trace = true;

            string css = "";

            string imgWidth = "560";

            bool useTls = false;

            char[] spliter = { '|' };

            string[] words = _Options.Split(spliter);


            // Example: "width=400|trace=0" sets imgWidth to "400" and turns tracing off even when
            // the query string turned it on, because options are applied afterwards. A bare key
            // such as "tls" gets an empty value, which sets tls or trace to false.
            foreach (string s in words)
            {
                string opt = s;

                string val = "";
                int ix = opt.IndexOf("=");
                if (ix > 0)
                {
                    val = opt.Substring(ix + 1);
                    opt = opt.Substring(0, ix);
                }
                switch (opt.ToLower())
                {
                    case "width":
                        imgWidth = val;
                        break;
                    case "css":
                        css = val;
                        break;
                    case "tls":
                        useTls = val == "1";
                        break;
                    case "trace":
                        trace = val == "1";
                        break;
                }
                // Every entry is logged, recognised or not, but the list is only written when
                // tracing ends up enabled.
                trc = trc + "<li>Option " + opt + "=" + val;
            }
            if (trace)
            {
                trc = trc + "<li>Sandbox=" + sandbox;
            }

            if (sandbox)
            {
                //can't use caching in the sandbox and no access to the central app-settings so use the iframe for now.
                string extraStyle = "";
                if (_CenterImage)
                {
                    l = l + "<div style='width:100%;text-align:center'>";
                    extraStyle = ";margin:0px auto";
                }

                // The visible clip height of the container is chosen by weekday, with a taller
                // window on Sunday; the iframe is shifted by negative offsets so only that region
                // of the remote page shows through.
                int height = 174;
                if (System.DateTime.Today.DayOfWeek == DayOfWeek.Sunday)
                {
                    height = 251;
                }

                l = l + "<style type='text/css'>";
                l = l + "#dailyDilbertContainer{margin:0;position:relative;overflow:hidden;height:" + height + "px;width:560px" + extraStyle + "}";
                l = l + "#dilbertFrame{position:absolute;top:-161px;left:-220px}";
                l = l + "</style>";
                l = l + "<div id='dailyDilbertContainer'><iframe id='dilbertFrame' height='1000px' scrolling='no' src='http://dilbert.com/fast' width='1000px'></iframe></div>";

                if (_CenterImage)
                {
                    l = l + "</div>";
                }
            }
            else
            {
                // The SSL mode stores the downloaded image in this server's _layouts folder, so
                // its physical path is resolved up front.
                String myPath = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts");
                String imgName = "dilbert.gif";
                if (trace)
                {
                    trc = trc + "<li>Image Path=" + myPath + "\\" + imgName;
                }
                string im = null;
                string cacheName = "AEDailyDilbert";

                // The cache is per application domain and keyed by a fixed name, so all instances
                // of the web part share one cached image address regardless of their own settings.
                string cachedImage = (string)System.Web.HttpContext.Current.Cache[cacheName];

                // When the duration is 0, the fetch condition below also ignores cachedImage, so
                // every render fetches again.
                if (_CacheDuration == 0 && System.Web.HttpContext.Current.Cache[cacheName] != null)
                {
                    System.Web.HttpContext.Current.Cache.Remove(cacheName);
                }

                if (trace)
                {
                    trc = trc + "<li>Cached Image=" + HttpUtility.HtmlEncode(cachedImage);
                }


                if (_UseSSL)
                {
                    // In SSL mode the cached value points at a local file that exists only on the
                    // server that saved it; if it is missing here, the cache hit is discarded so
                    // the image is fetched and saved again.
                    if (!System.IO.File.Exists(myPath + "\\" + imgName))
                    {
                        cachedImage = null;
                        if (trace)
                        {
                            trc = trc + "<li>Cached File not found on WFE";
                        }
                    }
                }

                if ((cachedImage == null) || (_CacheDuration == 0))
                {
                    if (trace)
                    {
                        trc = trc + "<li>getting Dilbert..";
                    }

                    // The source address comes from web.config app settings, with a built-in
                    // fallback when the key is absent or empty.
                    string uri = System.Configuration.ConfigurationSettings.AppSettings["AEDD_Domain"];

                    if (string.IsNullOrEmpty(uri))
                    {
                        uri = "https://dilbert.com";
                    }
                    String ua = System.Configuration.ConfigurationSettings.AppSettings["AEDD_UserAgent"];

                    bool debug = true;
                    if (debug)
                    {
                        uri = "http://www.torvatec.example/Temp/aedd.txt";
                    }
                    try
                    {
                        if (useTls)
                        {
                            if (trace)
                            {
                                trc = trc + "<li>Certificate callback..";
                            }

                            // ServicePointManager settings are process-wide, so enabling tls here
                            // changes the protocol and certificate check for every later outgoing
                            // request in the worker process; the callback accepts a certificate
                            // only when no policy errors were reported.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
                        }

                        HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(uri);
                        // The timeout is given in milliseconds, so the default of 30 seconds
                        // becomes 30000.
                        req.Timeout = _HttpTimeout * 1000;
                        // Without an AEDD_UserAgent setting no user agent is set; "none" sends an
                        // empty one and "IE" is replaced by a fixed legacy string, while any other
                        // value is sent as written.
                        if (!string.IsNullOrEmpty(ua))
                        {
                            //user agent set to "none" in web.config if problemms occur?
                            if (ua == "none")
                            {
                                ua = "";
                            }
                            if (ua == "IE")
                            {
                                //maybe needed to avoid getting mp3 file?
                                ua = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1)";
                            }
                            if (trace)
                            {
                                trc = trc + "<li>UserAgent=" + ua;
                            }
                            req.UserAgent = ua;
                        }
                        WebResponse w = req.GetResponse();
                        System.IO.StreamReader sr = new System.IO.StreamReader(w.GetResponseStream());
                        im = sr.ReadToEnd();
                        sr.Close();
                        w.Close();
                    }
                    catch (Exception ex)
                    {
                        if (trace)
                        {
                            trc = trc + "<li>Error:" + ex.Message;
                        }

                        // Any failure writes a configured or default message and returns
                        // immediately, so the accumulated markup, the css option and the trace
                        // list are not written for this render.
                        string errMsg = System.Configuration.ConfigurationSettings.AppSettings["AE_DilbertHttpError"];
                        if (string.IsNullOrEmpty(errMsg))
                        {
                            errMsg = "Error accessing the Dilbert service:" + ex.Message;
                        }
                        writer.Write(errMsg);
                        return;
                    }

                    if (trace2)
                    {
                        l = l + "<textarea rows=8 cols=72>" + HttpUtility.HtmlEncode(im) + "</textarea>";
                    }

                    // In the extraction branch the image address runs from the first "//assets."
                    // marker up to the next double quote, keeping it scheme-relative; for example
                    // a body containing src="//assets.x/y.gif" yields //assets.x/y.gif.
                    int p = im.IndexOf("//assets.");
                    if (trace)
                    {
                        trc = trc + "<li>p=" + p;
                    }

                    if (p > 0 || debug)
                    {
                        int e = im.IndexOf("\"", p + 1);
                        if (e >= 0 || debug)
                        {
                            if (debug)
                            {
                                cachedImage = "http://assets.amuniversal.com/" + im;
                            }
                            else
                            {
                                cachedImage = im.Substring(p, (e - p));
                            }
                            if (trace)
                            {
                                trc = trc + "<li>img=" + HttpUtility.HtmlEncode(cachedImage);
                            }
                            if (_UseSSL)
                            {
                                try
                                {
                                    // The image is decoded with System.Drawing and re-saved as GIF
                                    // inside RunWithElevatedPrivileges, so the write runs under
                                    // the application pool identity rather than the requesting
                                    // user; afterwards the cached value becomes the
                                    // server-relative path of that copy.
                                    HttpWebRequest oReq = (HttpWebRequest)HttpWebRequest.Create(cachedImage);
                                    HttpWebResponse oResp = (HttpWebResponse)oReq.GetResponse();

                                    System.Drawing.Image myImage = System.Drawing.Image.FromStream(oResp.GetResponseStream());

                                    SPSecurity.RunWithElevatedPrivileges(delegate()
                                    {
                                        myImage.Save(myPath + "\\" + imgName, System.Drawing.Imaging.ImageFormat.Gif);
                                    });
                                    oResp.Close();
                                    cachedImage = "/_layouts/" + imgName;
                                }
                                catch (Exception ex)
                                {
                                    // A failed image download leaves cachedImage at the remote
                                    // address, which is then cached and rendered directly.
                                    l = l + "Image Fetch Error:" + ex.Message;
                                }
                            }
                        }
                    }
                    if ((_CacheDuration > 0) && (!string.IsNullOrEmpty(cachedImage)))
                    {
                        if (trace)
                        {
                            trc = trc + "<li>adding to Cache..";
                        }

                        // Absolute expiry is midnight of today plus CacheDuration hours, so the
                        // default 24 expires the entry at the next midnight whatever time it was
                        // added.
                        System.Web.HttpContext.Current.Cache.Add(
                                cacheName,
                                cachedImage,
                                null,
                                (new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day)).AddHours(_CacheDuration),
                                System.Web.Caching.Cache.NoSlidingExpiration,
                                System.Web.Caching.CacheItemPriority.Normal,
                                null);
                    }
                }
                else
                {
                    if (trace)
                    {
                        trc = trc + "<li>getting Dilbert from cache..";
                    }
                }
                if (_CenterImage)
                {
                    l = l + "<div class=AEDBcontainer style='text-align:center'>";
                }

                if (!string.IsNullOrEmpty(cachedImage))
                {
                    // Whole days since a fixed reference day, so 10 days after it gives
                    // ?version=10; the query string changes daily so browsers reload the
                    // unchanging local file name.
                    DateTime dt = new DateTime(2013, 1, 1);
                    var span = DateTime.Today.Subtract(dt);

                    string qsVersion = "";
                    if (_UseSSL)
                    {
                        // reset the browsers cache of images...
                        qsVersion = "?version=" + span.TotalDays;
                    }

                    // Only the src value is HTML-encoded; when no address was obtained, no img tag
                    // is written but the centering div still is.
                    l = l + "<img class= AEDBimage src='" + HttpUtility.HtmlEncode(cachedImage + qsVersion) +
                        "' border=0 alt='Daily Dilbert Comic Strip' width=" + imgWidth + " />";
                }
                if (_CenterImage)
                {
                    l = l + "</div>";
                }
            }

            writer.Write(l);

            if (!string.IsNullOrEmpty(css))
            {
                // The css option is written as a raw style block after the main markup, in both
                // sandbox and normal mode.
                writer.Write("<style>" + css + "</style>");
            }
            if (trace)
            {
                // The trace list collects everything appended to trc during this render, shown as
                // a small styled list below the image.
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + trc + "</ul>");
            }

        }
    }
}
