using Jil;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Http;
using System.Windows.Forms;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
	public partial class TableController : ApiController
	{
		private static string EscapeIdentifier(string name)
		{
			return name == null ? null : name.Replace("`", "``");
		}
		//# MARK
		public struct IdCheckedRec
		{
			public uint Id;
			public byte Checked;
		}
		public virtual async Task<IHttpActionResult> PostMarkTime()
		{
			try
			{
				var data_ = await TWebUtil.RequestJson<RequestMarkTime>(Request);
				var updTm_ = TConvert.ToDateMin(DateTime.Now);
				var pars_ = new MySqlParameter[]
				{
					TConnection.Parameter("@id", MySqlDbType.UInt32, 0),
					TConnection.Parameter("@check", MySqlDbType.Int32, 0),
					TConnection.Parameter("@user", MySqlDbType.UInt16, data_.User)
				};
				var sql_ = "update `" + EscapeIdentifier(data_.TableName) + "` set `" + EscapeIdentifier(data_.Field) + "`=@check,`" + EscapeIdentifier(data_.UserField) + "`=@user where `idno`=@id";
				Connection.ExecAction((cmd) =>
				{
					foreach (var def_ in data_.Items)
					{
						pars_[0].Value = def_.Id;
						pars_[1].Value = def_.Checked;
						TConnection.NewNonQuery(cmd, sql_, pars_);
					}
				});
				return Ok(JSON.Serialize(data_.Items.Length.ToString() + "OK: "));
			}
			catch (Exception error_)
			{
				return new ErrorResult(error_);
			}
		}
		public virtual async Task<IHttpActionResult> PostCountSubAccts()
		{
			try
			{
				var data_ = await TWebUtil.RequestJson<RequestCountSubAccts>(Request);
				if (data_.Parent == 0)
				{
					return Ok(JSON.Serialize(0));
				}
				var sql_ = "select count(*) as count_ from `" + EscapeIdentifier(data_.TableName) + "` where `parent`=@parent";
				var par_ = TConnection.Parameter("@parent", MySqlDbType.UInt16, data_.Parent);
				var ret_ = Connection.ExecScalar(sql_, par_);
				return Ok(JSON.Serialize(Convert.ToInt32(ret_)));
			}
			catch (Exception error_)
			{
				return new ErrorResult(error_);
			}
		}
		public struct BranchRec
		{
			public byte id;
			public string name;
			public byte nameHide;
			public string nameStyle;
			public string address;
			public string telNo;
			public string database;
			public string logo;
			public ushort logoWidth;
			public ushort logoHeight;
			public string menuColor;
			public string[] others;
		}
		//# SIGNATURE
		public virtual async Task<IHttpActionResult> PostSaveSignatories()
		{
			try
			{
				var data_ = await TWebUtil.RequestJson<RequestSaveSignatories>(Request);
				var p_user_ = TConnection.Parameter("@user_", MySqlDbType.UInt32, data_.UserId);
				var p_type_ = TConnection.Parameter("@type_", MySqlDbType.UByte, data_.UserType);
				var p_form_ = TConnection.Parameter("@form_", MySqlDbType.UByte, data_.ActForm);
				var p_lvl_ = TConnection.Parameter("@lvl_", MySqlDbType.UByte, data_.Level);
				Connection.ExecNonQuery(
					"delete from `.miscs.user-signatories` where `act_type`=@type_ and `act_form`=@form_ and `level`=@lvl_ and (`user`=@user_ or `user` is null and @user_=0)",
					new MySqlParameter[] { p_user_, p_type_, p_form_, p_lvl_ });
				MySqlParameter p_no_, p_name_, p_pos_, p_width_, p_head_;
				p_no_ = TConnection.Parameter("@no_", MySqlDbType.UByte, 0);	// 0, 1, 2, ...
				p_name_ = TConnection.Parameter("@name_", MySqlDbType.VarChar, string.Empty);
				p_pos_ = TConnection.Parameter("@pos_", MySqlDbType.VarChar, string.Empty);
				p_head_ = TConnection.Parameter("@head_", MySqlDbType.VarChar, string.Empty);
				p_width_ = TConnection.Parameter("@width_", MySqlDbType.UInt16, 0);
				Connection.ExecAction((cmd) =>
				{
					for (int i = 0; i < data_.Data.Length; i++)
					{
						p_no_.Value = i;
						p_name_.Value = data_.Data[i][0];
						p_pos_.Value = data_.Data[i][1];
						p_head_.Value = data_.Data[i][2];
						p_width_.Value = ushort.Parse(data_.Data[i][3]);
						TConnection.NewNonQuery(
							cmd,
							"insert into `.miscs.user-signatories` (`user`, `act_type`, `act_form`, `level`, `no`, `name`, `position`, `heading`, `width`)" +
								" values (@user_, @type_, @form_, @lvl_, @no_, @name_, @pos_, @head_, @width_)",
							new MySqlParameter[]
							{
								p_user_, p_type_, p_form_, p_lvl_, p_no_,
								p_name_, p_pos_, p_head_, p_width_
							});
					}
				});
				return TWebUtil.OkNull();
			}
			catch (Exception error_)
			{
				return new ErrorResult(error_);
			}
		}
		public struct NoNamePosition
		{
			public byte No;
			public string Name;
			public string Position;
			public string Heading;
			public ushort Width;
		}
		public virtual async Task<IHttpActionResult> PostGetSignatories()
		{
			try
			{
				var data_ = await TWebUtil.RequestJson<RequestGetSignatories>(Request);
				var p_user_ = TConnection.Parameter("@user_", MySqlDbType.UInt32, data_.UserId);
				var p_type_ = TConnection.Parameter("@type_", MySqlDbType.UByte, data_.UserType);
				var p_form_ = TConnection.Parameter("@form_", MySqlDbType.UByte, data_.ActForm);
				var p_lvl_ = TConnection.Parameter("@lvl_", MySqlDbType.UByte, data_.Level);
				var ret_ = new List<NoNamePosition>();	// no-name-position
				using (var pooled_ = new PooledReader(Connection, out var reader_, "select * from (select `no`,`name`,`position`,`heading`,`width`,`user` from `" +
						".miscs.user-signatories` where `act_type`=@type_ and (`user`<=>@user_) and `act_form`=@form_ and `level`=@lvl_ order by `user`,`no` desc) as `t1` group by " +
						"`no` order by `no`",
					new MySqlParameter[] { p_user_, p_type_, p_form_, p_lvl_ }))
				{
					while (reader_.Read())
					{
						ret_.Add(new NoNamePosition
						{
							No = reader_.GetByte(0),
							Name = reader_.GetString(1),
							Position = reader_.GetString(2),
							Heading = reader_.GetString(3),
							Width = reader_.GetUInt16(4)
						});
					}
				}
				return TWebUtil.OkJson(ret_);
			}
			catch (Exception error_)
			{
				return new ErrorResult(error_);
			}
		}
		public virtual async Task<IHttpActionResult> PostNewCode()
		{
			try
			{
				var data_ = await TWebUtil.RequestJson<RequestNewCode>(Request);
				var prefix_ = data_.Prefix;
				var pFrom = TConnection.Parameter("@from", MySqlDbType.VarChar, prefix_ + "/");
				var pTo = TConnection.Parameter("@to", MySqlDbType.VarChar, prefix_ + ":");
				var retval_ = Connection.ExecScalar("select max(`code`) from `" + EscapeIdentifier(data_.TableName) + "` where " + data_.Cond + " and `code` > @from and `code` < @to and char_length(`code`)=" + (prefix_.Length + data_.Digits).ToString() + " and `code` not like '%-%'", pFrom, pTo);
				var newId_ = (retval_ == null || retval_ == DBNull.Value) ? 0U : TConvert.ToUInt(retval_.ToString().Substring(prefix_.Length));
				var new_ = string.Empty;
				var pNew = TConnection.Parameter("@code", MySqlDbType.VarChar, string.Empty);
				Connection.ExecAction(cmd =>
				{
					do
					{
						new_ = prefix_ + (++newId_).ToString().PadLeft(data_.Digits, '0');
						pNew.Value = new_;
					} while (TConnection.NewScalar(cmd, "select `code` from `" + EscapeIdentifier(data_.TableName) + "` where `code`=@code and " + data_.Cond, pNew) != null);
				});
				return Ok(JSON.Serialize(new_));
			}
			catch (Exception error_)
			{
				return new ErrorResult(error_);
			}
		}
		public virtual async Task<IHttpActionResult> PostCheckRepairTables()
		{
			try
			{
				if (lastRefreshTime.AddHours(8) > DateTime.Now)
				{
					return TWebUtil.OkNull();
				}
				lastRefreshTime = DateTime.Now;
				var tables_ = await TWebUtil.RequestString(Request);
				return TWebUtil.OkJson(TSql.CheckRepairTables(Connection, tables_));
			}
			catch (Exception error_)
			{
				return new ErrorResult(error_);
			}
		}
	}
}
