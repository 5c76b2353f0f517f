using System;
using System.Web.Http;
using System.Web.Http.Filters;
using ValtaRia;

namespace ValtaRia
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            ValtaRia.TFile.WriteLog("WebApiConfig Entered Register");
            config.MapHttpAttributeRoutes(); //để sử dụng Routing Attribute
            // Message handlers run on every request before routing, so OPTIONS preflights are
            // answered even without a matching route.
            config.MessageHandlers.Add(new TWebApi.AllowOptionsHandler()); // aghj handler để cho phép option để browse/tranfer cross domain

            //Replace the default JsonMediaTypeFormatter with a JsonNetFormatter
            System.Net.Http.Formatting.JsonMediaTypeFormatter json_formatter = new System.Net.Http.Formatting.JsonMediaTypeFormatter();
            config.Services.Replace(typeof(System.Net.Http.Formatting.IContentNegotiator), new TWebApi.JsonContentNegotiator(json_formatter));

            //replace formatter for json to transfer data

            config.Formatters.Clear();            
            // Clearing the list first leaves only Jil and the binary formatter, so no default XML
            // or form formatter handles requests. Jil is added first so it is tried before the
            // binary formatter.
            config.Formatters.Add(new JilFormatter1.JilMediaTypeFormatter());
            config.Formatters.Add(new TWebApi.BinaryMediaTypeFormatter());
        }
    }
     public class RequestPassEntExamScore
     {
        public uint Id;
        public uint Sub;
        /// <summary>
        /// The score is unsigned, 0 to 65535.
        /// </summary>
        public UInt16 ExamScore;
        public byte ExamRemark;
        public byte Campus;
        public byte Level;
        public byte Dept;
        public UInt16 Course;
        public string IdNoFormat;
        public UInt16 Period;
        public UInt16 Curr;
        public UInt16 User;
     }
}
