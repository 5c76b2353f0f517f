/*
 * Declares shared enumerations and small value-type records with no behavior of their own. Every
 * enumeration starts with None, which takes the value 0 and is what a default-initialized field of
 * that type holds. AssDetRec and AssRec are marked for MessagePack with integer keys, so they are
 * written as compact arrays whose positions follow the Key numbers, while
 * CampusLevelFormatPeriodRec carries no such attributes.
 */
using System;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Web;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using System.Security.Authentication;
using System.Management;
using MessagePack;
using MessagePack.Resolvers;
using ExcelDataReader;
using MySqlConnector;
using Microsoft.AspNet.SignalR.Client;
using System.Security.Principal;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Media;
using Newtonsoft.Json;
using System.Diagnostics.Eventing.Reader;

namespace ValtaRia {
    #region Enumerations

    #region CardType

    public enum CardType {
        None
        , Student
        , Guardian
        , Customer
        , Tenant
        , Supplier
        , Instructor
        , Employee
        , Security
        , Management
        , Visitor
    }
    #endregion

    #region AssDetType
    /// <summary>
    /// Members are numbered implicitly from 0 in declaration order, so inserting or reordering a
    /// member shifts every later value and changes how stored AssType numbers are read back.
    /// </summary>
    public enum AssDetType {
        None, Level, Dept, Course, Year, New, Old, Freshman, Returnee, Shifter, Graduating, Sex, ZeroTf, CrossEnr, Extension, Transferee, Foreigner, Transnat, Modality,
        AddDrop, LateEnr, OnlySubj, Professional, Exclusive, SpecAss, Override, Section, Discount, StartCd, Subject, Class, Room, Sub
    }
    #endregion

    #region CalendarType

    public enum CalendarType {
         None, Meeting, PreTest, Experiment, Drill, Quiz, Exam, Assignment, Project, Holiday, Activity, BadWeather, NoTeacher, Other
    }
    #endregion

    #region AddDropType

    public enum AddDropType {
        None, AddSubject, CrossEnroll, DropSubject
    }
    #endregion

    #region ApprovalStatus

    public enum ApprovalStatus {
        None
        , Approved
        , Disapproved
        , Pending
    }
    #endregion

    #region AssessError

    /// <summary>
    /// The byte underlying type limits the values to 0–255, which is ample for these four members.
    /// </summary>
    public enum AssessError : byte {
         None
         , StudentNotEnrolled
         , CannotFindDownOption
         , DownOptionHasNoPaymentSchedule
    }
    #endregion

    #region AbsentType

    public enum AbsentType {
        None
        , Absent
        , AbsentExcused
        , Late
        , LateExcused
    }
    #endregion

    #endregion

    #region Structures

    #region AssDetRec

    /// <summary>
    /// Keys must stay unique and unchanged, because data written with one key layout is read back
    /// by position under another.
    /// </summary>
    [MessagePackObject]
    public struct AssDetRec {
        [Key(0)]
        public UInt32 AssId;
        [Key(1)]
        public AssDetType AssType;
        [Key(2)]
        public UInt32 AssValue;
    }
    #endregion

    #region AssRec

    [MessagePackObject]
    public struct AssRec {
        [Key(0)]
        public UInt16 Fee;
        [Key(1)]
        public byte Scheme;
        [Key(2)]
        public byte NoTuition;
        [Key(3)]
        public UInt16 Units;
        /// <summary>
        /// Decimal keeps the rate exact in base ten rather than approximated as a binary
        /// floating-point value.
        /// </summary>
        [Key(4)]
        public decimal Rate;
        [Key(5)]
        public byte Type;
        [Key(6)]
        public byte TypeOrder;
        [Key(7)]
        public byte Departmental;
        [Key(8)]
        public byte Detailed;
        [Key(9)]
        public byte WithLabOnly;
    }
    #endregion

    #region CampusLevelFormatPeriodRec
    public struct CampusLevelFormatPeriodRec {
        public byte Campus, Level;
        public string Format;
        public UInt16 Period;
    }
      #endregion

    #endregion
}
