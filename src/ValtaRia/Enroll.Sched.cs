using MySqlConnector;

namespace ValtaRia
{
public static partial class Enroll
{
/// <summary>
/// A schedule overlap can point at a class that no longer exists. Its schedule rows are then
/// orphans: they are deleted and false is returned (no conflict). True means the class exists.
/// </summary>
public static bool DeleteOrphanClassDet(MySqlCommand cm, object classId)
{
  var parClass = TConnection.Parameter("CLASS", MySqlDbType.UInt32, System.Convert.ToUInt32(classId));
  if (TConnection.NewScalar(cm, "SELECT ID FROM CLASS WHERE ID=?CLASS", parClass) != null)
    return true;
  TConnection.NewNonQuery(cm, "DELETE FROM SUB_SCHED WHERE CLASS=?CLASS", parClass);
  return false;
}
}
}
