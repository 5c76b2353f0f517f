namespace TWebApi {


/* Sql Transaction */
public enum SqlTranType : byte {
	/// <summary>
	/// The byte base type keeps each value in one byte, which limits this enum to 256 members;
	/// UpdateFields is 5.
	/// </summary>
	None,
	Insert,
	Update,
	Delete,
	NonQuery,
	UpdateFields
} /* SqlTranType */
}
