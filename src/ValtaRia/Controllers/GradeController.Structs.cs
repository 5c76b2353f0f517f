/*
 * Declares plain data records nested in GradeController: public structs with only public fields
 * and no methods, plus one private struct that only the controller's own partial class can use.
 * Being value types, they are copied on assignment, and unset fields default to zero, or to null
 * for strings.
 */
using FASTER.core;
using Flurl;
using Flurl.Http;
using MessagePack;
using MySqlConnector;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Management;

namespace ValtaRia.Controllers
{
    public partial class GradeController : ApiController
    {
        #region Structs

        public struct GradeStart
        {
            public ushort Grade;
            public byte Remark;
            public int Start;
            public string PerCode;
        }
        public struct LearnProfLevelsRec
        {
            public ushort Subject;
            public ushort Grade;
            public byte Sex;
            public int Count;
        }

        /// <summary>
        /// Each counter is a ushort, so it holds 0 to 65535; in an unchecked context, adding 1 to
        /// 65535 wraps to 0.
        /// </summary>
        public struct MonitorCountRec
        {
            public ushort Encoded;
            public ushort Passed;
            public ushort Failed;
            public ushort Inc;
            public ushort Drp;
        }
        public struct MonitorListRec
        {
            public ushort Inst;
            public string CCode;
            public ushort Subject;
            public ushort Total;
            public ushort Encoded;
            public ushort Passed;
            public ushort Failed;
            public ushort Inc;
            public ushort Drp;
        }
        public struct SubCurrYearInfo
        {
            /// <summary>
            /// Sub is a uint here, while LearnProfLevelsRec and MonitorListRec hold Subject as a
            /// ushort, so an explicit cast of a value above 65535 to ushort truncates it.
            /// </summary>
            public uint Sub;
            public ushort Curr;
            public byte Year;
            public string Code;
            public string Name;
            public string Course;
            public ushort MaxUnits;
        }
        public struct SubDayRec
        {
            public uint Sub;
            public byte Day;
            public byte Type;
        }
        public struct TestItemRec
        {
            public string Name;
            public string Compet;
        }

        public struct WAvgRec
        {
            public uint Subject;
            /// <summary>
            /// Grade and Units are held as strings, so any arithmetic on them needs parsing first.
            /// </summary>
            public string Grade;
            public string Units;
            public byte Remark;
            public byte PreRem;
            public byte GrSys;
            public int Start;
        }


        #endregion

        private struct CalendarEntry
        {
            public uint SubjectId;
            public byte Level4;
            public string Code3;
            public ushort Units2;
            public byte Remark5;
        }
    }
}
