/*
 * Fills the ObjectService catalog of communication objects by calling AddComObject once per
 * ComObjectType: 448 calls in fixed source order, with no branching or loops. Each call passes the
 * enum value, two CLR types, a ComStatusFlags set (either a named flag or a raw integer cast to
 * the enum), a ComUnitType, three integers, an XMLCategory, and a trailing ComObjectType. The
 * trailing ComObjectType is (ComObjectType)0 unless the entry names another entry. Thirty-two
 * entries name an index or pointer entry this way, and each of those targets is registered earlier
 * in the list than the entries that name it.
 */
using System;
using System.Windows.Threading;

namespace Item.Ralvitia.ObjectService
{
	public sealed partial class ObjectService : IObjectService, IDisposable
	{
		/// <summary>
		/// Takes no input and returns nothing; its whole effect comes from the AddComObject calls,
		/// made top to bottom. Every argument is a literal, so each run registers the same entries
		/// with the same values. The list is grouped loosely by the first integer but is not sorted
		/// by it (465 comes before 456, and 69 and 377 appear again near the end). Code that needs
		/// numeric order has to sort rather than rely on this sequence.
		/// </summary>
		private void AddComObjects()
		{
			// The four product-number entries here use int for both Type arguments,
			// ComUnitType.NONE, the named NOTSAVEDTOIMS flag and APPLICATIONPARAMETERS. Their
			// first integers run 1504 to 1507 consecutively, and no entry in the list uses 1508 to
			// 1510.
			AddComObject(ComObjectType.PRODNOMOTOR, typeof(int), typeof(int), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.NONE, 1504, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PRODNOLINEARUNIT, typeof(int), typeof(int), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.NONE, 1505, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PRODNOGEARBOX, typeof(int), typeof(int), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.NONE, 1506, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PRODNOTEMPSENSOR, typeof(int), typeof(int), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.NONE, 1507, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			// The ILMUNAME entries are the first in the list whose second Type is string while the
			// first Type stays int. ILMUNAME1 has an empty flag set, while ILMUNAME2 and ILMUNAME3
			// share the raw value 805306368, so the three are not registered identically.
			AddComObject(ComObjectType.ILMUNAME1, typeof(int), typeof(string), (ComStatusFlags)0, ComUnitType.NONE, 1511, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.ILMUNAME2, typeof(int), typeof(string), (ComStatusFlags)805306368, ComUnitType.NONE, 1512, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.ILMUNAME3, typeof(int), typeof(string), (ComStatusFlags)805306368, ComUnitType.NONE, 1513, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// PRODNOLIMITSWITCH keeps NOTSAVEDTOIMS like the product-number entries above, but it
			// is filed under NOCATEGORY rather than APPLICATIONPARAMETERS, so a category-based
			// grouping will not place it with them.
			AddComObject(ComObjectType.PRODNOLIMITSWITCH, typeof(int), typeof(int), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.NONE, 1514, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// AXISTYPE and TRANSMISSIONPOSITION are int/int, unitless and pass (ComStatusFlags)0,
			// the empty flag value that most configuration entries in this list use.
			AddComObject(ComObjectType.AXISTYPE, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1515, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TRANSMISSIONPOSITION, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1516, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// STATUSWORD through RESETCONFIGWORD are the first entries whose second integer is 1
			// rather than 0. That value appears again only for CAN_VENDORID and for the first half
			// of each CAN numerator/divisor pair. A key built from the first integer alone would
			// therefore not separate SETCONFIGWORD (17, 1) from PROFIBUSRECEIVETELEGRAMDATA0 (17,
			// 4).
			AddComObject(ComObjectType.STATUSWORD, typeof(uint), typeof(uint), (ComStatusFlags)536871060, ComUnitType.NONE, 15, 1, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// REGLERFREIGABE and SETCONFIGWORD share the raw flag value 541065272, yet
			// REGLERFREIGABE is uint/uint and SETCONFIGWORD is int/int. RESETCONFIGWORD uses
			// 536870968. Because each value is an inline literal, editing one entry's flags
			// changes only that entry.
			AddComObject(ComObjectType.REGLERFREIGABE, typeof(uint), typeof(uint), (ComStatusFlags)541065272, ComUnitType.NONE, 16, 1, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.SETCONFIGWORD, typeof(int), typeof(int), (ComStatusFlags)541065272, ComUnitType.NONE, 17, 1, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.RESETCONFIGWORD, typeof(int), typeof(int), (ComStatusFlags)536870968, ComUnitType.NONE, 18, 1, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The cycle times pair a uint first Type with a double second Type and
			// ComUnitType.TIME, the shape most TIME entries in this list follow. CURRENTCYCLETIME
			// is a DEVICEPARAMETERS entry with empty flags. The three cycle times after it share
			// raw flag 536870916 and NOCATEGORY.
			AddComObject(ComObjectType.CURRENTCYCLETIME, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 20, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDCYCLETIME, typeof(uint), typeof(double), (ComStatusFlags)536870916, ComUnitType.TIME, 21, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.POSCYCLETIME, typeof(uint), typeof(double), (ComStatusFlags)536870916, ComUnitType.TIME, 22, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.INTERPOLATORCYCLETIME, typeof(uint), typeof(double), (ComStatusFlags)536870916, ComUnitType.TIME, 23, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The three cycle factors stay uint on both sides and carry no unit. They take first
			// integers 24 to 26, directly after the cycle times at 20 to 23, and all three are
			// DEVICEPARAMETERS with empty flags.
			AddComObject(ComObjectType.SPEEDCYCLEFACTOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSCYCLEFACTOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 25, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.INTERPOLATORCYCLEFACTOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 26, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// The motor current limits use ComUnitType.CURRENTEFF with uint/double. The current
			// setpoints and readings further down use ComUnitType.CURRENT with int/double. Unit
			// type and signedness of the first Type therefore differ between these groups and must
			// be copied from the matching group when an entry is added.
			AddComObject(ComObjectType.MOTORMAXCURRENT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENTEFF, 38, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.MOTORNOMINALCURRENT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENTEFF, 39, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// CURRENTGAIN and CURRENTTIME (44, 45) go under CONTROLLERPARAMETERS. The only entries
			// anywhere in the list filed under SIGNALS are the five that follow, from
			// BLINDSTROMGAIN to VERGLEICHSMOMENTFENSTER.
			AddComObject(ComObjectType.CURRENTGAIN, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.GAIN, 44, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.CURRENTTIME, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 45, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.BLINDSTROMGAIN, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.GAIN, 46, 0, 0, XMLCategory.SIGNALS, (ComObjectType)0);
			AddComObject(ComObjectType.BLINDSTROMTIMECONSTANT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 47, 0, 0, XMLCategory.SIGNALS, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSMOMENTFILTERZEIT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 52, 0, 0, XMLCategory.SIGNALS, (ComObjectType)0);
			// VERGLEICHSMOMENT and VERGLEICHSMOMENTFENSTER switch the first Type to int while the
			// second stays double. The TIME entries beside them use uint. Signedness of the first
			// Type is set per entry, not per group.
			AddComObject(ComObjectType.VERGLEICHSMOMENT, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 53, 0, 0, XMLCategory.SIGNALS, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSMOMENTFENSTER, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 54, 0, 0, XMLCategory.SIGNALS, (ComObjectType)0);
			// BLINDSTROMSOLLWERT has empty flags and NOCATEGORY. The phase currents and actual
			// values after it share raw flag 536870916, the most frequently repeated non-zero raw
			// flag value in this list.
			AddComObject(ComObjectType.BLINDSTROMSOLLWERT, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 57, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PHASENSTROMU, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.CURRENT, 58, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PHASENSTROMV, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.CURRENT, 59, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.BLINDSTROMACTUAL, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.CURRENT, 61, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.CURRENTACTUAL, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.CURRENT, 69, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// WIRKLEISTUNGACTUAL is the only entry registered with ComUnitType.POWER.
			AddComObject(ComObjectType.WIRKLEISTUNGACTUAL, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.POWER, 70, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// I2TTIME is a uint/double TIME with empty flags under DEVICEPARAMETERS. I2TENDSTUFE
			// and I2TMOTOR use int/double, PERCENT, the shared 536870916 flag and NOCATEGORY.
			// I2TPFC and I2TBREMSCHOPPER at 297 and 298 use exactly that same registration.
			AddComObject(ComObjectType.I2TTIME, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 73, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.I2TENDSTUFE, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.PERCENT, 74, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.I2TMOTOR, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.PERCENT, 75, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// MOTIDISTATUS is an int/int entry with the shared 536870916 flag; MOTIDWSTATUS at 489
			// is registered the same way.
			AddComObject(ComObjectType.MOTIDISTATUS, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 81, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// SPEEDCONTROLBITS is filed under APPLICATIONPARAMETERS, while the gain and time right
			// after it go under CONTROLLERPARAMETERS. Its first integer 96 is also used by
			// PROFIBUSACCELCONVERTINDEX, which differs only by its second integer 4.
			AddComObject(ComObjectType.SPEEDCONTROLBITS, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 96, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			// SPEEDCONTROLGAIN takes an int first Type, whereas CURRENTGAIN uses uint, although
			// both are GAIN with a double second Type.
			AddComObject(ComObjectType.SPEEDCONTROLGAIN, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.GAIN, 104, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDCONTROLTIME, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 105, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			// DREHZAHLSCHLEPPFEHLER is registered with ComUnitType.SPEED.
			// DREHZAHLSCHLEPPFEHLERFILTERED at 168 uses ComUnitType.POS, so the two do not share a
			// unit in this table.
			AddComObject(ComObjectType.DREHZAHLSCHLEPPFEHLER, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.SPEED, 111, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The two DREHZAHLGRENZE limits (120, 121) are SAFETYPARAMETERS entries. So are
			// SCHLEPPFEHLERGRENZEH/L, HWENDSWITCHDECEL, NOTHALTDECEL, DURCHDREHSCHUTZ, the
			// SWENDSWITCH entries, OVERRIDE, FSMDISKREPANZZEIT, FSMTYP and FSMHWREVISION.
			AddComObject(ComObjectType.DREHZAHLGRENZEPOSITIV, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 120, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLGRENZENEGATIV, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 121, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			// EINRICHTDREHZAHL is registered with ComUnitType.PERCENT, unlike the SPEED-unit
			// DREHZAHL limits and the VERGLEICHSDREHZAHL values around it.
			AddComObject(ComObjectType.EINRICHTDREHZAHL, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.PERCENT, 122, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The VERGLEICHSDREHZAHL group (first integers 130 to 133) holds three SPEED values
			// and one uint/double TIME entry. All four are NOCATEGORY with empty flags.
			AddComObject(ComObjectType.VERGLEICHSDREHZAHL, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 130, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSDREHZAHLFENSTER, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 131, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSDREHZAHLFILTERZEIT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 132, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSDREHZAHLSCHWELLWERT, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 133, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The position controller gain and its two speeds (146, 152, 153) are int/double
			// entries under CONTROLLERPARAMETERS. The dead-range pairs that follow share that
			// category.
			AddComObject(ComObjectType.POSCONTROLGAIN, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.GAIN, 146, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSCONTROLPOSSPEED, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 152, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSCONTROLNEGSPEED, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 153, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			// This starts the first POSH/POSL pair. The H entry is int/double with
			// ComUnitType.POSH. Its L partner, at the next first integer, is uint/double with
			// ComUnitType.POSL and the named NOTSAVEDTOIMS flag. Every POSH/POSL pair in the list
			// has this shape except POSITIONENDH/POSITIONENDL, whose L half uses raw flag
			// 549453824. New pairs should keep both halves adjacent and consecutively numbered.
			AddComObject(ComObjectType.POSCONTROLDEADRANGEPOSH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 154, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSCONTROLDEADRANGEPOSL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 155, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSCONTROLDEADRANGENEGH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 156, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSCONTROLDEADRANGENEGL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 157, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLSCHLEPPFEHLERFILTERED, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.POS, 168, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The VERGLEICHSSCHLEPPFEHLER and VERGLEICHSZIEL groups each hold two POSH/POSL pairs
			// plus one uint/double TIME entry (176, 183). NEG comes before POS in both groups, and
			// all of these entries are NOCATEGORY.
			AddComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERNEGH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 172, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERNEGL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 173, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERPOSH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 174, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERPOSL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 175, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 176, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSZIELNEGH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 179, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSZIELNEGL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 180, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSZIELPOSH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 181, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSZIELPOSL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 182, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VERGLEICHSZIELFILTERZEIT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 183, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// SCHLEPPFEHLERGRENZEH/L is filed under SAFETYPARAMETERS. The only other POSH/POSL
			// pairs in that category are the SWENDSWITCH maximum and minimum at 1328 to 1331.
			AddComObject(ComObjectType.SCHLEPPFEHLERGRENZEH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 184, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SCHLEPPFEHLERGRENZEL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 185, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			// POSTRIGGERCONTROL is a plain int/int entry with no link. The index and table entries
			// that follow form the first linked group.
			AddComObject(ComObjectType.POSTRIGGERCONTROL, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 192, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// POSTRIGGERINDEX and ROTORTRIGGERINDEX use raw flag 536872960, the value given to
			// most entries that others name in their last argument. Both are registered before the
			// four trigger tables that name them. That target-before-link order holds for every
			// linked entry here, so a new linked entry belongs after its index entry.
			AddComObject(ComObjectType.POSTRIGGERINDEX, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 194, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.ROTORTRIGGERINDEX, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 195, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// POSTRIGGERLEFT and POSTRIGGERRIGHT carry the named ISARRAY flag and end with
			// POSTRIGGERINDEX, tying both to the index registered just above. They are int/double
			// with ComUnitType.POS.
			AddComObject(ComObjectType.POSTRIGGERLEFT, typeof(int), typeof(double), ComStatusFlags.ISARRAY, ComUnitType.POS, 196, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.POSTRIGGERINDEX);
			AddComObject(ComObjectType.POSTRIGGERRIGHT, typeof(int), typeof(double), ComStatusFlags.ISARRAY, ComUnitType.POS, 197, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.POSTRIGGERINDEX);
			// The rotor trigger tables mirror the position ones but end with ROTORTRIGGERINDEX and
			// use ComUnitType.ROTORANGLE. Each table names the index of its own kind, not the
			// other one.
			AddComObject(ComObjectType.ROTORTRIGGERLEFT, typeof(int), typeof(double), ComStatusFlags.ISARRAY, ComUnitType.ROTORANGLE, 198, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.ROTORTRIGGERINDEX);
			AddComObject(ComObjectType.ROTORTRIGGERRIGHT, typeof(int), typeof(double), ComStatusFlags.ISARRAY, ComUnitType.ROTORANGLE, 199, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.ROTORTRIGGERINDEX);
			// PFCOPERATION and BREMSWIDERSTAND are unitless int/int DEVICEPARAMETERS entries at
			// 244 and 245. OVERVOLTAGE and UNDERVOLTAGE after them use ComUnitType.VOLT with
			// int/double.
			AddComObject(ComObjectType.PFCOPERATION, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 244, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.BREMSWIDERSTAND, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 245, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.OVERVOLTAGE, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.VOLT, 256, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.UNDERVOLTAGE, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.VOLT, 257, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.I2TPFC, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.PERCENT, 297, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.I2TBREMSCHOPPER, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.PERCENT, 298, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// TORQUESELECTIONMATRIX and SPEEDSELECTIONMATRIX are the only IOCONFIGURATION entries
			// that carry NOTSAVEDTOIMS; the selector entries around them have empty flags.
			AddComObject(ComObjectType.TORQUESELECTIONMATRIX, typeof(int), typeof(int), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.NONE, 308, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// The torque selectors are not numbered in letter order: B is 310, A is 312 and C is
			// 314. The letter in a name cannot be used to compute its first integer.
			AddComObject(ComObjectType.TORQUESELECTORB, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 310, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUESELECTORA, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 312, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// REFMUX10 sits numerically among the torque selectors at 313 but is filed under
			// NOCATEGORY, not IOCONFIGURATION.
			AddComObject(ComObjectType.REFMUX10, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 313, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUESELECTORC, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 314, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDSELECTIONMATRIX, typeof(int), typeof(int), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.NONE, 316, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// Speed selectors A, B and C take 317, 321 and 322, so their spacing is uneven as
			// well.
			AddComObject(ComObjectType.SPEEDSELECTORA, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 317, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDSELECTORB, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 321, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDSELECTORC, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 322, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// The analog-input scales come in threes, AIN0 to AIN2, on consecutive first integers.
			// The speed scales 326 to 328 use SPEED and the torque scales 332 to 334 use CURRENT.
			// POSITIONSCALEAIN0 at 392 is the only position scale, with ComUnitType.POS.
			AddComObject(ComObjectType.SPEEDSCALEAIN0, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 326, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDSCALEAIN1, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 327, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDSCALEAIN2, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 328, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUESCALEAIN0, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 332, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUESCALEAIN1, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 333, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUESCALEAIN2, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 334, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// DREHZAHLSOLLWERT uses ComUnitType.SPEEDRPM rather than SPEED. The only other entries
			// with SPEEDRPM are DREHZAHLSOLLWERTFILTERED, SPEEDRPM, and the number-0 entries
			// DREHZAHL and DREHZAHLGRENZE.
			AddComObject(ComObjectType.DREHZAHLSOLLWERT, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEEDRPM, 338, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DREHMOMENTSOLLWERT, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 344, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The eight entries 350 to 357 are the whole RAMPPARAMETERS category, all int/double
			// with empty flags. The DREHZAHL four use ACCEL and the TORQUE four use TORQUECHANGE,
			// each in the order ACCELPOS, DECELPOS, ACCELNEG, DECELNEG.
			AddComObject(ComObjectType.DREHZAHLACCELPOS, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ACCEL, 350, 0, 0, XMLCategory.RAMPPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLDECELPOS, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ACCEL, 351, 0, 0, XMLCategory.RAMPPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLACCELNEG, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ACCEL, 352, 0, 0, XMLCategory.RAMPPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLDECELNEG, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ACCEL, 353, 0, 0, XMLCategory.RAMPPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUEACCELPOS, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.TORQUECHANGE, 354, 0, 0, XMLCategory.RAMPPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUEDECELPOS, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.TORQUECHANGE, 355, 0, 0, XMLCategory.RAMPPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUEACCELNEG, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.TORQUECHANGE, 356, 0, 0, XMLCategory.RAMPPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUEDECELNEG, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.TORQUECHANGE, 357, 0, 0, XMLCategory.RAMPPARAMETERS, (ComObjectType)0);
			// HWENDSWITCHDECEL and NOTHALTDECEL share the ACCEL unit with the ramps but are filed
			// under SAFETYPARAMETERS. So is DURCHDREHSCHUTZ, which uses SPEED.
			AddComObject(ComObjectType.HWENDSWITCHDECEL, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ACCEL, 358, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.NOTHALTDECEL, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ACCEL, 359, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.DURCHDREHSCHUTZ, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 362, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			// SPEEDACTUALFILTER is a uint/double TIME under CONTROLLERPARAMETERS.
			AddComObject(ComObjectType.SPEEDACTUALFILTER, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 364, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			// SPEEDACTUAL uses raw flag 536871044. The same value is used by POSACTUAL, the three
			// temperature readings, the ERRORS_MAIN words, DIGITALINPUTS, CONTROLLERLOCKSTATUS,
			// BETRIEBSDAUER, FSMSTATUS, TORQUEACTUAL and SPEEDRPM. It differs from the more common
			// 536870916, so take the value from a comparable entry rather than guessing from a
			// name.
			AddComObject(ComObjectType.SPEEDACTUAL, typeof(int), typeof(double), (ComStatusFlags)536871044, ComUnitType.SPEED, 377, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLSOLLWERTFILTERED, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.SPEEDRPM, 378, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// RESOLVER_SELECTION_ACTUALPOSITION at 389 shares DEVICEPARAMETERS and uint/uint with
			// the RESOLVER_ block but sits well before it numerically.
			AddComObject(ComObjectType.RESOLVER_SELECTION_ACTUALPOSITION, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 389, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSITIONSCALEAIN0, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POS, 392, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// TIMECONSTANTSYNCHRONFILTER is a uint/double TIME and the last entry in the list
			// filed under CONTROLLERPARAMETERS.
			AddComObject(ComObjectType.TIMECONSTANTSYNCHRONFILTER, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 408, 0, 0, XMLCategory.CONTROLLERPARAMETERS, (ComObjectType)0);
			// OFFSETREFPOSH/L at 413/414 is a POSH/POSL pair under REFERENCE. The other REFERENCE
			// entries are REFERENZMETHODE and the REFSUCHBEREICH pair.
			AddComObject(ComObjectType.OFFSETREFPOSH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 413, 0, 0, XMLCategory.REFERENCE, (ComObjectType)0);
			AddComObject(ComObjectType.OFFSETREFPOSL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 414, 0, 0, XMLCategory.REFERENCE, (ComObjectType)0);
			// LAGESOLLWERT and POSACTUAL are both int/double POS entries with NOCATEGORY but take
			// different raw flags, 536870916 and 536871044.
			AddComObject(ComObjectType.LAGESOLLWERT, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.POS, 426, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.POSACTUAL, typeof(int), typeof(double), (ComStatusFlags)536871044, ComUnitType.POS, 427, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// HALL_OFFSET and RESOLVEROFFSET use ROTORANGLE with int/double, while
			// HALL_PHASEORDER, POLEPAIRS and MOTOR_PHASEORDER are unitless. HALL_PHASEORDER is
			// uint/uint but MOTOR_PHASEORDER is int/int.
			AddComObject(ComObjectType.HALL_OFFSET, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ROTORANGLE, 434, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.HALL_PHASEORDER, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 435, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POLEPAIRS, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 436, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVEROFFSET, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ROTORANGLE, 437, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.MOTOR_PHASEORDER, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 438, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// The RESOLVER_ configuration entries at 440 to 449 are uint/uint DEVICEPARAMETERS
			// entries with empty flags. Each _X10 variant sits one number above its base entry
			// (445/446, 448/449).
			AddComObject(ComObjectType.RESOLVER_ENABLING, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 440, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_SELECTION_KOMMUTIER, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 441, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_SETUP, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 445, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_SETUP_X10, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 446, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_RESOLUTION, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 448, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_RESOLUTION_X10, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 449, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// RESOLVER_ABSOLUTE_POSITION at 465 is listed before the numerator/denominator entries
			// at 456 to 461. It is also a uint/uint entry that still carries ComUnitType.POS, so a
			// unit is attached without the second Type being double.
			AddComObject(ComObjectType.RESOLVER_ABSOLUTE_POSITION, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.POS, 465, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The three numerator/denominator pairs (X2A, X2B, X10) use int for each numerator and
			// uint for each denominator, on consecutive first integers 456 to 461, all
			// DEVICEPARAMETERS.
			AddComObject(ComObjectType.RESOLVER_NUMERATOR_X2A, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 456, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_DENOMINATOR_X2A, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 457, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_NUMERATOR_X2B, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 458, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_DENOMINATOR_X2B, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 459, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_NUMERATOR_X10, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 460, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_DENOMINATOR_X10, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 461, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// GEBERWINKELACTUAL is an int/double ROTORANGLE entry with the common 536870916 flag
			// and NOCATEGORY.
			AddComObject(ComObjectType.GEBERWINKELACTUAL, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.ROTORANGLE, 472, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// OFFSETMOTORPOSH/L is a POSH/POSL pair kept in NOCATEGORY, unlike OFFSETREFPOSH/L,
			// which is under REFERENCE.
			AddComObject(ComObjectType.OFFSETMOTORPOSH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 478, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.OFFSETMOTORPOSL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 479, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.MOTIDWSTATUS, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 489, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// ENCODER_SENDCOMMAND uses raw flag 536870920, a value it shares only with FSMCONTROL.
			// RESOLVER_ENCODERSTATUS next to it uses 536870916.
			AddComObject(ComObjectType.ENCODER_SENDCOMMAND, typeof(uint), typeof(uint), (ComStatusFlags)536870920, ComUnitType.NONE, 490, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.RESOLVER_ENCODERSTATUS, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 491, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The two MASK entries and MOTOR_INFO_1 to MOTOR_INFO_4 are unitless uint/uint entries
			// with empty flags and NOCATEGORY. The MOTOR_INFO entries take consecutive first
			// integers 538 to 541.
			AddComObject(ComObjectType.MOTOR_PARAMETER_SAVE_MASK, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 492, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.MOTOR_PARAMETER_LOAD_MASK, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 493, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.MOTOR_INFO_1, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 538, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.MOTOR_INFO_2, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 539, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.MOTOR_INFO_3, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 540, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.MOTOR_INFO_4, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 541, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// CONTROLLERLOCKSTATUS carries 536871044. CONFIGWORD224 and CONFIGWORD225 take first
			// integers 548 and 549, so the digits in their names are not their first integers.
			// Both are DEVICEPARAMETERS with empty flags.
			AddComObject(ComObjectType.CONTROLLERLOCKSTATUS, typeof(uint), typeof(uint), (ComStatusFlags)536871044, ComUnitType.NONE, 546, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.CONFIGWORD224, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 548, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.CONFIGWORD225, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 549, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// BETRIEBSART is the only entry in the list that uses the named CONTROLLERALLOWED
			// flag.
			AddComObject(ComObjectType.BETRIEBSART, typeof(uint), typeof(uint), ComStatusFlags.CONTROLLERALLOWED, ComUnitType.NONE, 564, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The three BREAK entries at 570 to 572 are uint/double TIME values under
			// DEVICEPARAMETERS with empty flags.
			AddComObject(ComObjectType.BREAKUNLOCKTIME, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 570, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.BREAKLOCKTIME, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 571, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.BREAKAUTOTIME, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 572, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.REFERENZMETHODE, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 574, 0, 0, XMLCategory.REFERENCE, (ComObjectType)0);
			// CLEARERRORS and CLEARWARNINGS share raw flag 543162376, which no other entry uses.
			AddComObject(ComObjectType.CLEARERRORS, typeof(int), typeof(int), (ComStatusFlags)543162376, ComUnitType.NONE, 594, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.CLEARWARNINGS, typeof(int), typeof(int), (ComStatusFlags)543162376, ComUnitType.NONE, 595, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The three ERRORS_MAIN words on 604 to 606 are registered identically: int/int,
			// 536871044, NOCATEGORY. Only their first integers differ.
			AddComObject(ComObjectType.ERRORS_MAIN_1_32, typeof(int), typeof(int), (ComStatusFlags)536871044, ComUnitType.NONE, 604, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.ERRORS_MAIN_33_64, typeof(int), typeof(int), (ComStatusFlags)536871044, ComUnitType.NONE, 605, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.ERRORS_MAIN_65_96, typeof(int), typeof(int), (ComStatusFlags)536871044, ComUnitType.NONE, 606, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// ERRORACTIONINDEX with ERRORACTION, and ERRORMINACTIONINDEX with ERRORMINACTION, are
			// index/linked pairs, and these four are the only ERRORMANAGEMENT entries. ERRORACTION
			// marks its link with the named ISARRAY flag while ERRORMINACTION uses raw 545259524.
			// A linked entry is therefore not recognisable by one flag value; its last argument is
			// what names the index.
			AddComObject(ComObjectType.ERRORACTIONINDEX, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 616, 0, 0, XMLCategory.ERRORMANAGEMENT, (ComObjectType)0);
			AddComObject(ComObjectType.ERRORACTION, typeof(int), typeof(int), ComStatusFlags.ISARRAY, ComUnitType.NONE, 617, 0, 0, XMLCategory.ERRORMANAGEMENT, ComObjectType.ERRORACTIONINDEX);
			AddComObject(ComObjectType.ERRORMINACTIONINDEX, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 618, 0, 0, XMLCategory.ERRORMANAGEMENT, (ComObjectType)0);
			AddComObject(ComObjectType.ERRORMINACTION, typeof(int), typeof(int), (ComStatusFlags)545259524, ComUnitType.NONE, 619, 0, 0, XMLCategory.ERRORMANAGEMENT, ComObjectType.ERRORMINACTIONINDEX);
			// ERRORINDEX and ERRORS_SUB_ERROR_INDEX use raw flag 543164416 rather than the
			// 536872960 of most index entries. The four ERRORBUFFER_ entries all end in ERRORINDEX
			// with flags 545259524. ERRORBUFFER_INFO2 takes 630, after ERRORBUFFER_TIME at 627,
			// because 628 and 629 belong to the sub-error entries.
			AddComObject(ComObjectType.ERRORINDEX, typeof(uint), typeof(uint), (ComStatusFlags)543164416, ComUnitType.NONE, 624, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.ERRORBUFFER_NR, typeof(uint), typeof(uint), (ComStatusFlags)545259524, ComUnitType.NONE, 625, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.ERRORINDEX);
			AddComObject(ComObjectType.ERRORBUFFER_INFO, typeof(uint), typeof(uint), (ComStatusFlags)545259524, ComUnitType.NONE, 626, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.ERRORINDEX);
			AddComObject(ComObjectType.ERRORBUFFER_TIME, typeof(uint), typeof(uint), (ComStatusFlags)545259524, ComUnitType.NONE, 627, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.ERRORINDEX);
			AddComObject(ComObjectType.ERRORBUFFER_INFO2, typeof(uint), typeof(uint), (ComStatusFlags)545259524, ComUnitType.NONE, 630, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.ERRORINDEX);
			AddComObject(ComObjectType.ERRORS_SUB_ERROR_INDEX, typeof(uint), typeof(uint), (ComStatusFlags)543164416, ComUnitType.NONE, 628, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// ERRORS_SUB_ERROR_0_9 is linked to ERRORS_SUB_ERROR_INDEX and uses raw flag
			// 545259652, which no other entry uses.
			AddComObject(ComObjectType.ERRORS_SUB_ERROR_0_9, typeof(int), typeof(int), (ComStatusFlags)545259652, ComUnitType.NONE, 629, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.ERRORS_SUB_ERROR_INDEX);
			// BETRIEBSDAUER is a unitless uint/uint entry with 536871044 and NOCATEGORY.
			AddComObject(ComObjectType.BETRIEBSDAUER, typeof(uint), typeof(uint), (ComStatusFlags)536871044, ComUnitType.NONE, 704, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// SETDEFAULT (536870960) and AUTOPARAM (536870928) each carry a raw flag value found
			// on no other entry. Both are int/int and NOCATEGORY.
			AddComObject(ComObjectType.SETDEFAULT, typeof(int), typeof(int), (ComStatusFlags)536870960, ComUnitType.NONE, 706, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.AUTOPARAM, typeof(int), typeof(int), (ComStatusFlags)536870928, ComUnitType.NONE, 712, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// TORQUECONSTANT is the only entry with ComUnitType.TORQUECONSTANT. It uses the named
			// READ flag, as do MOTIONTYPE, the POS, SPEED and ACCEL numerator and divisor entries,
			// and FSMSERIALNR.
			AddComObject(ComObjectType.TORQUECONSTANT, typeof(int), typeof(double), ComStatusFlags.READ, ComUnitType.TORQUECONSTANT, 716, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// INBETRIEBNAHMESTATUS (720) and INBETRIEBNAHMESTATUSITEM (1289) are both uint/uint
			// APPLICATIONPARAMETERS entries with empty flags, far apart numerically.
			AddComObject(ComObjectType.INBETRIEBNAHMESTATUS, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 720, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			// SERIALNUMBER and CONTROLLERTYPE take the common 536870916 flag yet are
			// APPLICATIONPARAMETERS, while the three FW entries after them pair that flag with
			// NOCATEGORY. Category and flags vary independently in this table.
			AddComObject(ComObjectType.SERIALNUMBER, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 728, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.CONTROLLERTYPE, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 729, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.FWVERSION, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 732, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FWREVISION, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 733, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FWSUBREVISION, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 734, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// TYPTECHMODUL1 and TYPTECHMODUL2 take first integers 747 and 759, which are not
			// adjacent.
			AddComObject(ComObjectType.TYPTECHMODUL1, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 747, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TYPTECHMODUL2, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 759, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// CUSTOMERID is filed under MOTORIDENT, the category otherwise used only by the IDENT
			// entries at 2020 to 2030.
			AddComObject(ComObjectType.CUSTOMERID, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 783, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			// REGLERFREIGABESELECTOR (788, second integer 0) is a uint/uint DEVICEPARAMETERS
			// entry, distinct from REGLERFREIGABE at 16 with second integer 1.
			AddComObject(ComObjectType.REGLERFREIGABESELECTOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 788, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// The UDP entries on 809 to 813 and ETHCONFIG at 1843 make up the COMMPARAMETERS
			// category. UDPTIMEOUT is a uint/double TIME.
			AddComObject(ComObjectType.UDPTIMEOUT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 809, 0, 0, XMLCategory.COMMPARAMETERS, (ComObjectType)0);
			// UDPIPADDRESS is int on the first Type and string on the second, with
			// ComUnitType.IPADDRESS, and its third integer is a negative non-zero literal. Few
			// entries have a non-zero third integer: this one, UDPPORT with 8802, the
			// POS/SPEED/ACCEL conversion entries, PROFICOMM, the CAN unit and factor entries, the
			// PROFIBUS gear and feed-constant entries, and REFSPEED.
			AddComObject(ComObjectType.UDPIPADDRESS, typeof(int), typeof(string), (ComStatusFlags)0, ComUnitType.IPADDRESS, 810, 0, -1062731694, XMLCategory.COMMPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.UDPPORT, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 811, 0, 8802, XMLCategory.COMMPARAMETERS, (ComObjectType)0);
			// UDPSUBNETMASK and UDPGATEWAY share the IPADDRESS unit and string second Type with
			// UDPIPADDRESS but leave the third integer at 0. The three PROFINET address entries at
			// 932 to 934 do the same.
			AddComObject(ComObjectType.UDPSUBNETMASK, typeof(int), typeof(string), (ComStatusFlags)0, ComUnitType.IPADDRESS, 812, 0, 0, XMLCategory.COMMPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.UDPGATEWAY, typeof(int), typeof(string), (ComStatusFlags)0, ComUnitType.IPADDRESS, 813, 0, 0, XMLCategory.COMMPARAMETERS, (ComObjectType)0);
			// MOTIONTYPE is a uint/uint READ entry under APPLICATIONPARAMETERS, placed just before
			// the conversion groups.
			AddComObject(ComObjectType.MOTIONTYPE, typeof(uint), typeof(uint), ComStatusFlags.READ, ComUnitType.NONE, 822, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			// The POS, SPEED and ACCEL conversion groups repeat one shape on consecutive first
			// integers, all under APPLICATIONPARAMETERS. VARINDEX is uint/uint with raw flag
			// 266240 (used nowhere else), CONVINDEX is int/int with DATASIZEBYTE, NUMERATOR is
			// int/int READ, and DIVISOR is uint/uint READ. The third integers are 1, 1, 1, 100 for
			// POS; 1, 1, 60, 100 for SPEED; and 1, 1, 1, 100 for ACCEL. One number is skipped
			// before each following group (828, 833).
			AddComObject(ComObjectType.POSVARINDEX, typeof(uint), typeof(uint), (ComStatusFlags)266240, ComUnitType.NONE, 824, 0, 1, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSCONVINDEX, typeof(int), typeof(int), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 825, 0, 1, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSNUMERATOR, typeof(int), typeof(int), ComStatusFlags.READ, ComUnitType.NONE, 826, 0, 1, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.POSDIVISOR, typeof(uint), typeof(uint), ComStatusFlags.READ, ComUnitType.NONE, 827, 0, 100, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDVARINDEX, typeof(uint), typeof(uint), (ComStatusFlags)266240, ComUnitType.NONE, 829, 0, 1, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDCONVINDEX, typeof(int), typeof(int), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 830, 0, 1, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDNUMERATOR, typeof(int), typeof(int), ComStatusFlags.READ, ComUnitType.NONE, 831, 0, 60, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDDIVISOR, typeof(uint), typeof(uint), ComStatusFlags.READ, ComUnitType.NONE, 832, 0, 100, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.ACCELVARINDEX, typeof(uint), typeof(uint), (ComStatusFlags)266240, ComUnitType.NONE, 834, 0, 1, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.ACCELCONVINDEX, typeof(int), typeof(int), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 835, 0, 1, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.ACCELNUMERATOR, typeof(int), typeof(int), ComStatusFlags.READ, ComUnitType.NONE, 836, 0, 1, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.ACCELDIVISOR, typeof(uint), typeof(uint), ComStatusFlags.READ, ComUnitType.NONE, 837, 0, 100, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			// The CANOPEN entries at 853 to 858 are uint/uint. CANOPENNODEID at 857 differs by
			// taking 536870916 and NOCATEGORY instead of empty flags and DEVICEPARAMETERS, and no
			// entry uses 856.
			AddComObject(ComObjectType.CANOPENCOMM, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 853, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.CANOPENBAUDRATE, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 854, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.CANOPENNODEBASE, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 855, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.CANOPENNODEID, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 857, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.CANOPENOPTIONS, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 858, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// PROFICOMM has third integer 65536, the only non-zero third value among the PROFI and
			// PROFINET entries at 885 to 938. PROFIBAUDRATE keeps DEVICEPARAMETERS while carrying
			// 536870916, unlike PROFIADDRESS at 889, which pairs that flag with NOCATEGORY.
			AddComObject(ComObjectType.PROFICOMM, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 885, 0, 65536, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBAUDRATE, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 886, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIADDRESSBASE, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 887, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIADDRESS, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 889, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The PROFINET telegram pointers and PROFINETNAMEPOINTER use the index flag 536872960,
			// but no entry names them in its last argument. Only the two PNU pointers below have
			// linked entries.
			AddComObject(ComObjectType.PROFINETRECEIVETELEGRAMPOINTER, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 896, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETSENDTELEGRAMPOINTER, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 897, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETRECEIVEPNUPOINTER, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 904, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// PROFINETRECEIVEPNULENGTH and PROFINETSENDPNULENGTH each end in the PNU pointer
			// registered just above them and use the same 545259524 flag as the ERRORBUFFER
			// entries.
			AddComObject(ComObjectType.PROFINETRECEIVEPNULENGTH, typeof(uint), typeof(uint), (ComStatusFlags)545259524, ComUnitType.NONE, 905, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.PROFINETRECEIVEPNUPOINTER);
			AddComObject(ComObjectType.PROFINETSENDPNUPOINTER, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 906, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETSENDPNULENGTH, typeof(uint), typeof(uint), (ComStatusFlags)545259524, ComUnitType.NONE, 907, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.PROFINETSENDPNUPOINTER);
			AddComObject(ComObjectType.PROFINETNAMEPOINTER, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 936, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// PROFINETNAMEDATA is int/int with empty flags and no link, even though it directly
			// follows PROFINETNAMEPOINTER numerically.
			AddComObject(ComObjectType.PROFINETNAMEDATA, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 937, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETPROTOCOLL, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 938, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// PROFINETPROFIENERGY (924) is listed after PROFINETPROTOCOLL (938), and the MAC
			// entries 926 to 931 come after the addresses at 932 to 934. Numeric order is not kept
			// within this block.
			AddComObject(ComObjectType.PROFINETPROFIENERGY, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 924, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETIPADDRESS, typeof(int), typeof(string), (ComStatusFlags)0, ComUnitType.IPADDRESS, 932, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETSUBNETMASK, typeof(int), typeof(string), (ComStatusFlags)0, ComUnitType.IPADDRESS, 933, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETGATEWAY, typeof(int), typeof(string), (ComStatusFlags)0, ComUnitType.IPADDRESS, 934, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// The three PROFINET MAC H/L pairs are int/int, unitless, and flagged 536870916 on
			// both halves. Unlike the POSH/POSL pairs, both halves share one unit and one first
			// Type.
			AddComObject(ComObjectType.PROFINETMACBUSH, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 926, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETMACBUSL, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 927, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETMACPORT1H, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 928, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETMACPORT1L, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 929, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETMACPORT2H, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 930, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFINETMACPORT2L, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 931, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The SERCOS entries at 917 to 923 fall numerically inside the PROFINET range.
			// SERCOSADDRESS at 922 is the one with 536870916 and NOCATEGORY, and no entry uses
			// 921.
			AddComObject(ComObjectType.SERCOSCOMM, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 917, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SERCOSBAUDRATE, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 918, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SERCOSADDRESSBASE, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 919, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SERCOSLIGHTPOWER, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 920, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SERCOSADDRESS, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 922, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.SERCOSOPTIONS, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 923, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// IOHCONTROLBITS is a unitless uint/uint DEVICEPARAMETERS entry with empty flags.
			AddComObject(ComObjectType.IOHCONTROLBITS, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 944, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			// The AIN0 to AIN2 actual values and VOLTZWISCHENKREIS are int/double VOLT entries on
			// 960 to 963 with 536870916 and NOCATEGORY.
			AddComObject(ComObjectType.AIN0ACTUALVALUE, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.VOLT, 960, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.AIN1ACTUALVALUE, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.VOLT, 961, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.AIN2ACTUALVALUE, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.VOLT, 962, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VOLTZWISCHENKREIS, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.VOLT, 963, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The analog-input offsets at 1032 to 1034 are IOCONFIGURATION VOLT values. Only AIN0
			// also has FILTERTIMEAIN0 and SAVEZEROAIN0 entries.
			AddComObject(ComObjectType.OFFSETAIN0, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.VOLT, 1032, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.OFFSETAIN1, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.VOLT, 1033, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.OFFSETAIN2, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.VOLT, 1034, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.FILTERTIMEAIN0, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 1056, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.SAVEZEROAIN0, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.VOLT, 1057, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// AOUTRANGE and AOUTRESOLUTION are VOLT entries with 536870916 and NOCATEGORY. After
			// them, outputs 0 and 1 are configured in pairs on consecutive first integers:
			// FUNCTIONAOUT 1066/1067, SCALEAOUT 1068/1069, FIXEDVOLTAGEAOUT 1070/1071, and KONR
			// 1072/1073.
			AddComObject(ComObjectType.AOUTRANGE, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.VOLT, 1064, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.AOUTRESOLUTION, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.VOLT, 1065, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FUNCTIONAOUT0, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1066, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.FUNCTIONAOUT1, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1067, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.SCALEAOUT0, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1068, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.SCALEAOUT1, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1069, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.FIXEDVOLTAGEAOUT0, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.VOLT, 1070, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.FIXEDVOLTAGEAOUT1, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.VOLT, 1071, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.AOUT0KONR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1072, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.AOUT1KONR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1073, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// AOUT0ACTUALVALUE and AOUT1ACTUALVALUE close the analog-output block as VOLT entries
			// with 536870916.
			AddComObject(ComObjectType.AOUT0ACTUALVALUE, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.VOLT, 1074, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.AOUT1ACTUALVALUE, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.VOLT, 1075, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// DIGITALOUTPUTS uses raw flag 536871040, which no other entry uses, whereas
			// DIGITALINPUTS at 1100 takes 536871044.
			AddComObject(ComObjectType.DIGITALOUTPUTS, typeof(uint), typeof(uint), (ComStatusFlags)536871040, ComUnitType.NONE, 1080, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The five DIGITALOUTFUNCTIONS entries take consecutive first integers 1092 to 1096
			// and are uint/uint with empty flags and NOCATEGORY.
			AddComObject(ComObjectType.DIGITALOUTFUNCTIONS, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1092, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DIGITALOUTFUNCTIONS2, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1093, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DIGITALOUTFUNCTIONS3, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1094, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DIGITALOUTFUNCTIONS4, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1095, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DIGITALOUTFUNCTIONS5, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1096, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DIGITALINPUTS, typeof(uint), typeof(uint), (ComStatusFlags)536871044, ComUnitType.NONE, 1100, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// IOPINSUSED and the DIGIN entries from 1110 to 1136 are int/int IOCONFIGURATION
			// entries with empty flags. DIGINPOSSEL0 to DIGINPOSSEL7 fill 1110 to 1117, followed
			// by DIGINSAMPLE and DIGINSTARTPOS at 1118 and 1119.
			AddComObject(ComObjectType.IOPINSUSED, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1108, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINPOSSEL0, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1110, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINPOSSEL1, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1111, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINPOSSEL2, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1112, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINPOSSEL3, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1113, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINPOSSEL4, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1114, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINPOSSEL5, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1115, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINPOSSEL6, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1116, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINPOSSEL7, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1117, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINSAMPLE, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1118, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINSTARTPOS, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1119, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// The first integers jump from 1119 to 1125 at DIGINDIGITALHALT, then run
			// consecutively up to DIGINEINRICHTEN at 1136.
			AddComObject(ComObjectType.DIGINDIGITALHALT, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1125, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINTIPPZURUECK, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1126, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINTIPPVOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1127, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINREFSTART, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1128, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINHOME, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1129, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINNEXT1, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1130, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINNEXT2, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1131, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINSTART, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1132, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINSTOP, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1133, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINSTARTSTOP, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1134, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINREFSWITCH, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1135, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			AddComObject(ComObjectType.DIGINEINRICHTEN, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1136, 0, 0, XMLCategory.IOCONFIGURATION, (ComObjectType)0);
			// TEMPWARNSCHWELLE and TEMPSCHWELLE are int/double TEMP values under DEVICEPARAMETERS.
			// The four TEMPRES entries after them are uint/double with ComUnitType.RESISTANCE,
			// which elsewhere appears only on TEMPCURVEENTRY_R. No entry uses 1145.
			AddComObject(ComObjectType.TEMPWARNSCHWELLE, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.TEMP, 1139, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.TEMPSCHWELLE, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.TEMP, 1140, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.TEMPRES25, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.RESISTANCE, 1143, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TEMPRES100, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.RESISTANCE, 1144, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TEMPRESBREAK, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.RESISTANCE, 1146, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TEMPRESSHORT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.RESISTANCE, 1147, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The three temperature readings at 1148 to 1150 use 536871044, the same flag as
			// SPEEDACTUAL and POSACTUAL.
			AddComObject(ComObjectType.TEMPMOTOR, typeof(int), typeof(double), (ComStatusFlags)536871044, ComUnitType.TEMP, 1148, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TEMPLEISTUNG, typeof(int), typeof(double), (ComStatusFlags)536871044, ComUnitType.TEMP, 1149, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TEMPKONDENSATOR, typeof(int), typeof(double), (ComStatusFlags)536871044, ComUnitType.TEMP, 1150, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// TRIGFUNCPTR, TRIGFUNCSRC and TRIGFUNCMASK are plain int/int entries with empty
			// flags, and no entry names them in its last argument. TRIGFUNCSTATUS beside them
			// takes 536870916.
			AddComObject(ComObjectType.TRIGFUNCPTR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1184, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TRIGFUNCSRC, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1185, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TRIGFUNCMASK, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1186, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TRIGFUNCSTATUS, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 1187, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// TEMPCURVEPOINTER is the index for the two temperature curve tables. TEMPCURVEENTRY_R
			// uses RESISTANCE and TEMPCURVEENTRY_T uses TEMP, and both are ISARRAY and end in
			// TEMPCURVEPOINTER.
			AddComObject(ComObjectType.TEMPCURVEPOINTER, typeof(uint), typeof(uint), (ComStatusFlags)536872960, ComUnitType.NONE, 1188, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TEMPCURVEENTRY_R, typeof(int), typeof(double), ComStatusFlags.ISARRAY, ComUnitType.RESISTANCE, 1189, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.TEMPCURVEPOINTER);
			AddComObject(ComObjectType.TEMPCURVEENTRY_T, typeof(int), typeof(double), ComStatusFlags.ISARRAY, ComUnitType.TEMP, 1190, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.TEMPCURVEPOINTER);
			// TOTALDISTANCE through USABLEDISTANCE are POS entries under APPLICATIONPARAMETERS
			// with a uint first Type, where POS readings such as POSACTUAL use int. No entry uses
			// 1283 or 1288.
			AddComObject(ComObjectType.TOTALDISTANCE, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.POS, 1281, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SECURITYDISTANCE, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.POS, 1282, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.HWENDSWITCH0, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.POS, 1284, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.HWENDSWITCH1, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.POS, 1285, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.HWREFSWITCH, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.POS, 1286, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.USABLEDISTANCE, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.POS, 1287, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.INBETRIEBNAHMESTATUSITEM, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1289, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			// SYNCMODE is uint/uint under APPLICATIONPARAMETERS. STARTPOSITIONDATA and
			// HOMEPOSITIONDATA open the POSITIONING category at 1320 and 1321.
			AddComObject(ComObjectType.SYNCMODE, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 1315, 0, 0, XMLCategory.APPLICATIONPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.STARTPOSITIONDATA, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1320, 0, 0, XMLCategory.POSITIONING, (ComObjectType)0);
			AddComObject(ComObjectType.HOMEPOSITIONDATA, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1321, 0, 0, XMLCategory.POSITIONING, (ComObjectType)0);
			// The SWENDSWITCH maximum and minimum are two POSH/POSL pairs under SAFETYPARAMETERS,
			// followed by SWENDSWITCHMINDECEL as an int/double ACCEL value.
			AddComObject(ComObjectType.SWENDSWITCHMAXIMUMH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 1328, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SWENDSWITCHMAXIMUML, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 1329, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SWENDSWITCHMINIMUMH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 1330, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SWENDSWITCHMINIMUML, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 1331, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.SWENDSWITCHMINDECEL, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ACCEL, 1332, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			// REFSUCHBEREICHH/L is the POSH/POSL pair at 1336/1337 filed under REFERENCE.
			AddComObject(ComObjectType.REFSUCHBEREICHH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 1336, 0, 0, XMLCategory.REFERENCE, (ComObjectType)0);
			AddComObject(ComObjectType.REFSUCHBEREICHL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 1337, 0, 0, XMLCategory.REFERENCE, (ComObjectType)0);
			// NULLIMPULSDISTANCE and NULLIMPULSMINDISTANCE are the only entries with
			// ComUnitType.ROTORANGLE1000. The first is flagged 536870916 and the second has empty
			// flags.
			AddComObject(ComObjectType.NULLIMPULSDISTANCE, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.ROTORANGLE1000, 1339, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.NULLIMPULSMINDISTANCE, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ROTORANGLE1000, 1340, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// OVERRIDE is an int/double PERCENT value with empty flags under SAFETYPARAMETERS.
			AddComObject(ComObjectType.OVERRIDE, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.PERCENT, 1341, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			// ACTIVEWAYPOINT uses raw flag 541065348, which no other entry uses. REVDISTANCE at
			// 1376 is listed before POSITIONPOINTER at 1365.
			AddComObject(ComObjectType.ACTIVEWAYPOINT, typeof(uint), typeof(uint), (ComStatusFlags)541065348, ComUnitType.NONE, 1344, 0, 0, XMLCategory.POSITIONING, (ComObjectType)0);
			AddComObject(ComObjectType.REVDISTANCE, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.POS, 1376, 0, 0, XMLCategory.POSITIONING, (ComObjectType)0);
			// POSITIONPOINTER is the index for the largest linked group: all seventeen entries
			// from POSITIONSTATUSWORD to POSITIONTOLERANZZEIT end in it. Its raw flag 541067264 is
			// used by no other entry.
			AddComObject(ComObjectType.POSITIONPOINTER, typeof(uint), typeof(uint), (ComStatusFlags)541067264, ComUnitType.NONE, 1365, 0, 0, XMLCategory.POSITIONING, (ComObjectType)0);
			// POSITIONSTATUSWORD is the only linked POSITION entry filed under NOCATEGORY and the
			// only one with flag 549453828. It is listed before POSITIONCONTROLWORD although its
			// first integer 1425 is higher than 1424.
			AddComObject(ComObjectType.POSITIONSTATUSWORD, typeof(uint), typeof(uint), (ComStatusFlags)549453828, ComUnitType.NONE, 1425, 0, 0, XMLCategory.NOCATEGORY, ComObjectType.POSITIONPOINTER);
			// Most linked POSITION entries share raw flag 12582912 and POSITIONING. None of them
			// uses ISARRAY; the link comes only from the last argument.
			AddComObject(ComObjectType.POSITIONCONTROLWORD, typeof(uint), typeof(uint), (ComStatusFlags)12582912, ComUnitType.NONE, 1424, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			// POSITIONCURRENTGAIN is the only entry with ComUnitType.TORQUEFEEDFORWARD.
			AddComObject(ComObjectType.POSITIONCURRENTGAIN, typeof(uint), typeof(double), (ComStatusFlags)12582912, ComUnitType.TORQUEFEEDFORWARD, 1426, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONSUCCESSOR, typeof(uint), typeof(uint), (ComStatusFlags)12582912, ComUnitType.NONE, 1427, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONENDH, typeof(int), typeof(double), (ComStatusFlags)12582912, ComUnitType.POSH, 1428, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			// POSITIONENDL is the one POSL half that does not carry NOTSAVEDTOIMS; it uses raw
			// 549453824 instead. Its POSH partner uses the group's 12582912.
			AddComObject(ComObjectType.POSITIONENDL, typeof(uint), typeof(double), (ComStatusFlags)549453824, ComUnitType.POSL, 1429, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			// POSITIONSPEED and POSITIONENDSPEED use SPEED, and POSITIONACCEL and POSITIONDECEL
			// use ACCEL, all int/double.
			AddComObject(ComObjectType.POSITIONSPEED, typeof(int), typeof(double), (ComStatusFlags)12582912, ComUnitType.SPEED, 1430, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONENDSPEED, typeof(int), typeof(double), (ComStatusFlags)12582912, ComUnitType.SPEED, 1431, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONACCEL, typeof(int), typeof(double), (ComStatusFlags)12582912, ComUnitType.ACCEL, 1432, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONDECEL, typeof(int), typeof(double), (ComStatusFlags)12582912, ComUnitType.ACCEL, 1433, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			// From POSITIONRESTWEGTRIGGER on, the entries are uint/double with POS or TIME units.
			// The exceptions are POSITIONCONTROLWORD2 (uint/uint) and POSITIONDREHMOMENTSCHWELLE
			// (int/double CURRENT). First integers jump from 1435 to 1440 and skip 1441.
			AddComObject(ComObjectType.POSITIONRESTWEGTRIGGER, typeof(uint), typeof(double), (ComStatusFlags)12582912, ComUnitType.POS, 1434, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONRESTZEITTRIGGER, typeof(uint), typeof(double), (ComStatusFlags)12582912, ComUnitType.TIME, 1435, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONANFAHRVERZOEGERUNG, typeof(uint), typeof(double), (ComStatusFlags)12582912, ComUnitType.TIME, 1440, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONRUCKFREI, typeof(uint), typeof(double), (ComStatusFlags)12582912, ComUnitType.TIME, 1442, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONCONTROLWORD2, typeof(uint), typeof(uint), (ComStatusFlags)12582912, ComUnitType.NONE, 1443, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONDREHMOMENTSCHWELLE, typeof(int), typeof(double), (ComStatusFlags)12582912, ComUnitType.CURRENT, 1444, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			AddComObject(ComObjectType.POSITIONTOLERANZZEIT, typeof(uint), typeof(double), (ComStatusFlags)12582912, ComUnitType.TIME, 1445, 0, 0, XMLCategory.POSITIONING, ComObjectType.POSITIONPOINTER);
			// SDCARDCOMMAND is uint/uint and shares raw flag 536870968 with RESETCONFIGWORD.
			AddComObject(ComObjectType.SDCARDCOMMAND, typeof(uint), typeof(uint), (ComStatusFlags)536870968, ComUnitType.NONE, 1776, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// ETHCONFIG at 1843 is the only COMMPARAMETERS entry outside the UDP group.
			AddComObject(ComObjectType.ETHCONFIG, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 1843, 0, 0, XMLCategory.COMMPARAMETERS, (ComObjectType)0);
			// FSMCONTROL takes 536870920 and FSMSTATUS takes 536871044, both int/int.
			// FSMDISKREPANZZEIT is a uint/double TIME under SAFETYPARAMETERS with empty flags.
			AddComObject(ComObjectType.FSMCONTROL, typeof(int), typeof(int), (ComStatusFlags)536870920, ComUnitType.NONE, 1872, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FSMSTATUS, typeof(int), typeof(int), (ComStatusFlags)536871044, ComUnitType.NONE, 1873, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FSMDISKREPANZZEIT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 1874, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			// FSMINPUTS through FSMSWREVISION all take 536870916. FSMTYP and FSMHWREVISION are
			// SAFETYPARAMETERS, while the other FSM entries in this run stay NOCATEGORY.
			// FSMSERIALNRHI, FSMSERIALNRMID and FSMSERIALNRLO are separate int entries;
			// FSMSERIALNR near the end of the list is a separate string entry with first integer
			// 0.
			AddComObject(ComObjectType.FSMINPUTS, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 1886, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FSMTYP, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 1891, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.FSMSERIALNRHI, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 1892, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FSMSERIALNRMID, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 1893, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FSMSERIALNRLO, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 1894, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.FSMHWREVISION, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 1895, 0, 0, XMLCategory.SAFETYPARAMETERS, (ComObjectType)0);
			AddComObject(ComObjectType.FSMSWREVISION, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 1896, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// PROFINETDIP at 1906 is a PROFINET entry kept apart from the 896 to 938 block, with
			// 536870916 and NOCATEGORY.
			AddComObject(ComObjectType.PROFINETDIP, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 1906, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// IDENTCONTROL uses raw 541065224, which no other entry uses, while IDENTSTATUS and
			// IDENTMOKSTATUS take 536870916.
			AddComObject(ComObjectType.IDENTCONTROL, typeof(int), typeof(int), (ComStatusFlags)541065224, ComUnitType.NONE, 2016, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTSTATUS, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 2017, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTMOKSTATUS, typeof(int), typeof(int), (ComStatusFlags)536870916, ComUnitType.NONE, 2018, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// IDENTTRAVELDISTH/L is the MOTORIDENT POSH/POSL pair. The speed and time entries
			// after it are MOTORIDENT with empty flags, and no entry uses 2025 or 2028.
			AddComObject(ComObjectType.IDENTTRAVELDISTH, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.POSH, 2020, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTTRAVELDISTL, typeof(uint), typeof(double), ComStatusFlags.NOTSAVEDTOIMS, ComUnitType.POSL, 2021, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTTRAVELSPEED, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 2022, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTBLOCKDETECTTIME, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 2023, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTMOVINGTIMEOUT, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 2024, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTDIRACNREF, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEED, 2026, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTDIRACDURATION, typeof(uint), typeof(double), (ComStatusFlags)0, ComUnitType.TIME, 2027, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			// IDENTZDETECTMIN and IDENTZDETECTMAX are the only MOTORIDENT entries with a non-empty
			// flag (536870916); both use PERCENT.
			AddComObject(ComObjectType.IDENTZDETECTMIN, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.PERCENT, 2029, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			AddComObject(ComObjectType.IDENTZDETECTMAX, typeof(int), typeof(double), (ComStatusFlags)536870916, ComUnitType.PERCENT, 2030, 0, 0, XMLCategory.MOTORIDENT, (ComObjectType)0);
			// TORQUEACTUAL reuses first integer 69 and second integer 0 from CURRENTACTUAL, and
			// SPEEDRPM reuses 377 and 0 from SPEEDACTUAL. TORQUEACTUAL differs from CURRENTACTUAL
			// in its flag (536871044 against 536870916), and SPEEDRPM differs from SPEEDACTUAL in
			// its unit (SPEEDRPM against SPEED). So the integer pair alone does not identify one
			// ComObjectType; the enum value does.
			AddComObject(ComObjectType.TORQUEACTUAL, typeof(int), typeof(double), (ComStatusFlags)536871044, ComUnitType.CURRENT, 69, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDRPM, typeof(int), typeof(double), (ComStatusFlags)536871044, ComUnitType.SPEEDRPM, 377, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// BLUETOOTHENABLE (2096) and BLUETOOTHPARAM (2100) are uint/uint NOCATEGORY entries
			// with empty flags.
			AddComObject(ComObjectType.BLUETOOTHENABLE, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 2096, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.BLUETOOTHPARAM, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 2100, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// CAN_VENDORID opens the CANOPEN category at 4120, with second integer 1 and flag
			// 536870916.
			AddComObject(ComObjectType.CAN_VENDORID, typeof(uint), typeof(uint), (ComStatusFlags)536870916, ComUnitType.NONE, 4120, 1, 0, XMLCategory.CANOPEN, (ComObjectType)0);
			// The CAN polarity, decimals and units entries pass byte or sbyte as the first Type
			// with DATASIZEBYTE and a wider second Type: byte maps to uint and sbyte maps to int.
			// The third integers are 2 for CANPOSUNITS, 208 for CANSPEEDUNITS and 224 for
			// CANACCELUNITS, and 0 for the other four.
			AddComObject(ComObjectType.CANPOLARITYFLAGS, typeof(byte), typeof(uint), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 24702, 0, 0, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANPOSDECIMALS, typeof(sbyte), typeof(int), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 24713, 0, 0, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANPOSUNITS, typeof(byte), typeof(uint), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 24714, 0, 2, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANSPEEDDECIMALS, typeof(sbyte), typeof(int), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 24715, 0, 0, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANSPEEDUNITS, typeof(byte), typeof(uint), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 24716, 0, 208, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANACCELDECIMALS, typeof(sbyte), typeof(int), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 24717, 0, 0, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANACCELUNITS, typeof(byte), typeof(uint), ComStatusFlags.DATASIZEBYTE, ComUnitType.NONE, 24718, 0, 224, XMLCategory.CANOPEN, (ComObjectType)0);
			// Each of the five CAN numerator/divisor pairs shares one first integer and is told
			// apart by the second integer, 1 for the first entry and 2 for the second; for
			// example, CANANTRIEB is 24721/1 and CANABTRIEB is 24721/2. All ten start with third
			// integer 1, and no pair uses 24725 or 24726.
			AddComObject(ComObjectType.CANANTRIEB, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24721, 1, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANABTRIEB, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24721, 2, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANFEEDCONSTANTNUMERATOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24722, 1, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANFEEDCONSTANTDIVISOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24722, 2, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANPOSFACTORNUMERATOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24723, 1, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANPOSFACTORDIVISOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24723, 2, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANSPEEDFACTORNUMERATOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24724, 1, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANSPEEDFACTORDIVISOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24724, 2, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANACCELFACTORNUMERATOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24727, 1, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			AddComObject(ComObjectType.CANACCELFACTORDIVISOR, typeof(uint), typeof(uint), (ComStatusFlags)0, ComUnitType.NONE, 24727, 2, 1, XMLCategory.CANOPEN, (ComObjectType)0);
			// The PROFIBUS telegram data entries reuse small first integers (17 to 26 for receive,
			// 33 to 42 for send) with second integer 4. That second integer keeps them apart from
			// SETCONFIGWORD (17/1), RESETCONFIGWORD (18/1) and the cycle entries 20 to 26 with
			// second integer 0.
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA0, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 17, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA1, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 18, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA2, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 19, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA3, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 20, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA4, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 21, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA5, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 22, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA6, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 23, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA7, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 24, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA8, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 25, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSRECEIVETELEGRAMDATA9, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 26, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA0, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 33, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA1, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 34, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA2, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 35, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA3, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 36, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA4, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 37, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA5, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 38, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA6, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 39, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA7, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 40, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA8, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 41, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSENDTELEGRAMDATA9, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 42, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			// PROFIBUSCONTROLWORD and PROFIBUSSTATUSWORD at 64 and 65 share raw flag 537395332,
			// which no other entry uses, and are NOCATEGORY.
			AddComObject(ComObjectType.PROFIBUSCONTROLWORD, typeof(int), typeof(int), (ComStatusFlags)537395332, ComUnitType.NONE, 64, 4, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSTATUSWORD, typeof(int), typeof(int), (ComStatusFlags)537395332, ComUnitType.NONE, 65, 4, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// The PROFIBUS gear and feed-constant numerators and divisors at 85 to 88 start with
			// third integer 1. The index and convert-index entries at 89 to 96 keep 0.
			AddComObject(ComObjectType.PROFIBUSGEARNUMERATOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 85, 4, 1, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSGEARDIVISOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 86, 4, 1, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSFEEDCONSTANTNUMERATOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 87, 4, 1, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSFEEDCONSTANTDIVISOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 88, 4, 1, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSFEEDCONSTANTINDEX, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 89, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSFEEDCONSTANTCONVERTINDEX, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 90, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSPOSITIONINDEX, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 91, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSPOSITIONCONVERTINDEX, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 92, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSPEEDINDEX, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 93, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSSPEEDCONVERTINDEX, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 94, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSACCELINDEX, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 95, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			AddComObject(ComObjectType.PROFIBUSACCELCONVERTINDEX, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 96, 4, 0, XMLCategory.PROFIBUS, (ComObjectType)0);
			// The final seventeen entries all use 0 for both the first and second integers, so
			// only the ComObjectType separates them. Their third integer is 0 except for REFSPEED.
			// Their flags are empty except for FSMSERIALNR, which is READ.
			AddComObject(ComObjectType.DREHZAHL, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEEDRPM, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// REFSPEED has ComUnitType.NONE although its second Type is double, and its third
			// integer 100000 is the largest positive third value in the list.
			AddComObject(ComObjectType.REFSPEED, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 100000, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DREHMOMENT, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLGRENZE, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.SPEEDRPM, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLACCEL, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.ACCEL, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DREHMOMENTBEGRENZUNG, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.ANFAHRMOMENT, typeof(int), typeof(double), (ComStatusFlags)0, ComUnitType.CURRENT, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUESELECTOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDLIMITSELECTOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.SPEEDSELECTOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.TORQUELIMITSELECTOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.AOUTMONITOR, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.DREHZAHLGRENZEACTIVE, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// FSMSERIALNR and PROFINETDEVICENAME are the only entries with ComUnitType.STRING.
			// Both have an int first Type and a string second Type, like the ILMUNAME and
			// IP-address entries.
			AddComObject(ComObjectType.FSMSERIALNR, typeof(int), typeof(string), ComStatusFlags.READ, ComUnitType.STRING, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.VARIABLE, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			AddComObject(ComObjectType.REFERENZFLAGS, typeof(int), typeof(int), (ComStatusFlags)0, ComUnitType.NONE, 0, 0, 0, XMLCategory.NOCATEGORY, (ComObjectType)0);
			// PROFINETDEVICENAME is the only number-0 entry filed under a category other than
			// NOCATEGORY (DEVICEPARAMETERS).
			AddComObject(ComObjectType.PROFINETDEVICENAME, typeof(int), typeof(string), (ComStatusFlags)0, ComUnitType.STRING, 0, 0, 0, XMLCategory.DEVICEPARAMETERS, (ComObjectType)0);
		}
	}
}
