using System;
using System.Linq;

namespace Branelor.DataStream
{
    /// <summary>
    /// Contains units and prefixes for a stream (SI units only)
    /// </summary>
    public class Unit
    {
        /// <summary>
        /// Gets the type of the unit
        /// </summary>
        public enUnit Type
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the unit exponent. 
        /// The unit exponent is represented as 10^Exponent
        /// </summary>
        public int Exponent
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns unit symbol including the proper unit prefix (e.g. "µV")
        /// </summary>
        public string Symbol
        {
            get
            {
                // Worked out on each call from Type and Exponent, so it always matches them.
                return GetUnitSymbol(Type, Exponent);
            }
        }


        /// <summary>
        /// Constructual DataStream.Unit
        /// </summary>
        /// <param name="type">Unit type</param>
        /// <param name="exponent">Decim exponent</param>
        public Unit(enUnit type, int exponent)
        {
            // No check is made; any exponent is accepted, and unsupported ones show up only in
            // Symbol as error text.
            Type = type;
            Exponent = exponent;
        }

        /// <summary>
        /// Constructs DataStream.Unit
        /// </summary>
        /// <param name="unit">Unit to create a copy of</param>
        public Unit(Unit unit)
        {
            Type = unit.Type;
            Exponent = unit.Exponent;
        }

        /// <summary>
        /// Constructs default DataStream.Unit
        /// </summary>
        public Unit()
        {
            Type = enUnit.NoUnit;
            Exponent = 0;
        }

        /// <summary>
        /// Copies Unit to the current Unit
        /// </summary>
        /// <param name="unit">Unit to copy</param>
        public void Copy(Unit unit)
        {
            // Changes this instance in place, so every holder of this Unit sees the change; the
            // info Copy methods therefore create new Units.
            Type = unit.Type;
            Exponent = unit.Exponent;
        }

        /// <summary>
        /// This will return the unit symbol (with prefix) based on the unit type and exponent.
        /// </summary>
        /// <param name="type">Unit type</param>
        /// <param name="expo">Decimal exponent</param>
        /// <returns>Unit symbol with prefix</returns>
        static private string GetUnitSymbol(enUnit type, int expo)
        {
            // Stays empty for Symbol, and for kg exponents not listed below.
            string symbol = "";

            switch (type)
            {
                case enUnit.NoUnit:
                    symbol = "NoUnit";
                    break;
                case enUnit.Symbol:
                    break;
                // The exponent scales the whole unit: 10^-6 m² is 1 mm² and 10^-4 m² is 1 cm².
                case enUnit.sqm:
                    switch (expo)
                    {
                        case -12:
                            symbol = "µm²";
                            break;
                        case -6:
                            symbol = "mm²";
                            break;
                        case -4:
                            symbol = "cm²";
                            break;
                        case 0:
                            symbol = "m²";
                            break;
                        default:
                            // Any other sqm exponent gives this text instead of a symbol.
                            symbol = "Unit Error";
                            break;
                    }
                    break;
                case enUnit.kg:
                    // The exponent is relative to kg: -3 gives g, -6 gives mg, 3 gives Mg (10^3
                    // kg). Other exponents give an empty string.
                    switch (expo)
                    {
                        case -12:
                            symbol = "ng";
                            break;
                        case -9:
                            symbol = "µg";
                            break;
                        case -6:
                            symbol = "mg";
                            break;
                        case -3:
                            symbol = "g";
                            break;
                        case 0:
                            symbol = "Kg";
                            break;
                        case 3:
                            symbol = "Mg";
                            break;
                    }
                    break;
                case enUnit.ohm:
                    // The Ω sign is used instead of the enum name.
                    symbol = GetPrefix(expo) + "Ω";
                    break;
                default:
                    // The prefix is joined to the enum name, e.g. V at -6 gives "µV" and Hz at 3
                    // gives "kHz"; an unlisted exponent gives "Prefix ErrorV".
                    symbol = GetPrefix(expo) + type.ToString();
                    break;
            }

            return symbol;
        }

        /// <summary>
        /// Get unit prefix for a given exponent
        /// </summary>
        /// <param name="expo">Decimal exponent</param>
        /// <returns>Unit prefix</returns>
        static string GetPrefix(int expo)
        {
            string pref;

            // Only these exponents have a prefix; for example, -4 or 12 fall to the error text.
            switch (expo)
            {
                case -12:
                    pref = "p";
                    break;
                case -9:
                    pref = "n";
                    break;
                case -6:
                    pref = "µ";
                    break;
                case -3:
                    pref = "m";
                    break;
                case -2:
                    pref = "c";
                    break;
                case -1:
                    pref = "d";
                    break;
                case 0:
                    pref = "";
                    break;
                case 3:
                    pref = "k";
                    break;
                case 6:
                    pref = "M";
                    break;
                case 9:
                    pref = "G";
                    break;
                default:
                    pref = "Prefix Error";
                    break;
            }

            return pref;
        }

        /// <summary>
        /// This function will check if the unit combined with the exponent is a valid unit/prefix from SI.
        /// </summary>
        /// <param name="unit">Unit type</param>
        /// <param name="expo">Decimal exponent</param>
        /// <returns>True if the combination is valid</returns>
        private bool CheckUnitValidity(enUnit unit, int expo)
        {
            switch (unit)
            {
                case enUnit.NoUnit:
                case enUnit.Symbol:
                    return true;

                case enUnit.sqm:
                    switch (expo)
                    {
                        case -12:
                        case -6:
                        case -4:
                        case 0:
                            return true;
                    }
                    break;

                case enUnit.kg:
                    switch (expo)
                    {
                        case -12:
                        case -9:
                        case -6:
                        case -3:
                        case 0:
                            return true;
                    }
                    break;

                case enUnit.Bps:
                    switch (expo)
                    {
                        case 0:
                        case 3:
                        case 6:
                            return true;
                    }
                    break;

                case enUnit.s:
                    switch (expo)
                    {
                        case -12:
                        case -9:
                        case -6:
                        case -3:
                        case -2:
                        case -1:
                        case 0:
                        case 3:
                            return true;
                    }
                    break;

                case enUnit.DegreePerSecond:
                case enUnit.K:
                case enUnit.cd:
                case enUnit.g:
                    switch (expo)
                    {
                        case -3:
                        case 0:
                            return true;
                    }
                    break;

                case enUnit.m:
                case enUnit.mol:
                case enUnit.l:
                    switch (expo)
                    {
                        case -9:
                        case -6:
                        case -3:
                        case 0:
                            return true;
                    }
                    break;

                case enUnit.A:
                case enUnit.V:
                case enUnit.S:
                    switch (expo)
                    {
                        case -12:
                        case -9:
                        case -6:
                        case -3:
                        case -2:
                        case -1:
                        case 0:
                        case 3:
                            return true;
                    }
                    break;

                case enUnit.ohm:
                case enUnit.Hz:
                    switch (expo)
                    {
                        case -3:
                        case 0:
                        case 3:
                        case 6:
                        case 9:
                            return true;
                    }
                    break;

            }

            return false;
        }

        /// <summary>
        /// Returns the unit symbol (including unit prefix)
        /// </summary>
        /// <returns>Unit symbol as string</returns>
        public override string ToString()
        {
            return Symbol;
        }

        /// <summary>
        /// Compares the current Unit to a given object and determines whether the values are the same.
        /// </summary>
        /// <param name="obj">Another object (preferably DataStream.Unit)</param>
        /// <returns>True if values are equal, otherwise false</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            Unit unit = obj as Unit;
            // The cast makes this a reference check instead of a call to the overloaded ==
            // operator.
            if ((Object)unit == null)
            {
                return false;
            }

            // Symbol follows from Type and Exponent, so equality comes down to those two matching.
            return (Type == unit.Type) && (Exponent == unit.Exponent) && (Symbol == unit.Symbol);
        }

        /// <summary>
        /// Compares the current Unit to another Unit and determines whether the values are the same.
        /// </summary>
        /// <param name="unit">A Unit object to compare with</param>
        /// <returns>True if values are equal, otherwise false</returns>
        public bool Equals(Unit unit)
        {
            if ((object)unit == null)
            {
                return false;
            }

            // Return true if the fields match:
            return (Type == unit.Type) && (Exponent == unit.Exponent) && (Symbol == unit.Symbol);
        }

        /// <summary>
        /// Gets Hash code of a unit
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            // Built from the same fields as Equals, so equal units always get equal hash codes.
            return Type.GetHashCode() ^ Exponent ^ Symbol.GetHashCode();
        }

        /// <summary>
        /// Determines wheter the two given units are equal
        /// </summary>
        /// <param name="unit1">First unit</param>
        /// <param name="unit2">Second unit</param>
        /// <returns>True if the two units are equal</returns>
        public static bool operator ==(Unit unit1, Unit unit2)
        {
            // Covers both null and the same instance; the object casts below keep the null checks
            // off this operator.
            if (ReferenceEquals(unit1, unit2))
            {
                return true;
            }

            if (((object)unit1 == null) || ((object)unit2 == null))
            {
                return false;
            }

            return (unit1.Type == unit2.Type) && (unit1.Exponent == unit2.Exponent) && (unit1.Symbol == unit2.Symbol);
        }

        /// <summary>
        /// Determines wheter the two given units are not equal
        /// </summary>
        /// <param name="unit1">First unit</param>
        /// <param name="unit2">Second unit</param>
        /// <returns>True if the two units are not equal</returns>
        public static bool operator !=(Unit unit1, Unit unit2)
        {
            return !(unit1 == unit2);
        }
    }



    /// <summary>
    /// Specifies different units
    /// </summary>
    public enum enUnit
    {
        /// <summary>
        /// Members are written to XML by name and read back with Enum.Parse, so renaming one breaks
        /// files already written; the aliases let Parse accept those other names too.
        /// </summary>
        NoUnit,
        None = NoUnit,      // name other parts use (follows its member: ToString gives NoUnit)
        Symbol,
        s,                  // Seconds
        m,                  // Meter
        kg,                 // Kilogram
        A,                  // Ampere
        K,                  // Kelvin
        mol,                // Mole
        cd,                 // Candela
        V,                  // Volts
        Volt = V,           // name other parts use
        ohm,                // Ohm
        S,                  // Siemens
        Hz,                 // Hertz
        sqm,                // Square meter
        l,                   // Liter
        Bps,                // Bauds / second
        g,                  // Gravity
        DegreePerSecond     // Degree / Second
    };
}
