namespace ValtaRia {
// Enrollment regularity as SUB_ENROLL.REGULAR stores it (Enroll.EnrolledRegular gives 0 or 1).
public enum StudRegular {
	Irregular,
	Regular
} /* StudRegular */
}
