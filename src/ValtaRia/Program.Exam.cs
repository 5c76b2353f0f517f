using MySqlConnector;
using ValtaRia.Controllers;

namespace ValtaRia
{
	public partial class Program
	{
		/// <summary>
		/// Saves the comments on a question's answer. DetId names an answer row already saved;
		/// 0 adds the row. Returns the row id.
		/// </summary>
		public static uint SaveAnswerComments(TConnection conn, ExamController.RequestSaveAnswerComments data)
		{
			var comments = TConnection.Parameter("comments", MySqlDbType.VarChar, data.Comments);
			if (data.DetId != 0)
			{
				conn.ExecNonQuery("UPDATE EXAM_ANS_DET SET COMMENTS=?comments WHERE ID=?id", comments, TConnection.Parameter("id", MySqlDbType.UInt32, data.DetId));
				return data.DetId;
			}
			conn.ExecNonQuery("INSERT INTO EXAM_ANS_DET (CLASS, EXAM, SUB, PERIOD, QUESTION, COMMENTS) VALUES (?class, ?exam, ?sub, ?period, ?question, ?comments)", out long id, out _,
				TConnection.Parameter("class", MySqlDbType.UInt32, data.Class), TConnection.Parameter("exam", MySqlDbType.UInt16, data.Exam),
				TConnection.Parameter("sub", MySqlDbType.UInt32, data.Sub), TConnection.Parameter("period", MySqlDbType.UInt16, data.Period),
				TConnection.Parameter("question", MySqlDbType.UInt16, data.Question), comments);
			return (uint)id;
		}
	}
}
