/*
 * Holds settings for a drive reached through a serial port, together with a static table that maps
 * command mnemonics to op codes, their argument encoding and their unit type. Every constructor
 * call replaces that table. Three query entries carry the axis ID in bits 20 to 27 of their wide
 * op code. The ID is put in at construction from the default and rewritten by the AxisID setter,
 * which works on the table the constructor has just built. The remaining properties are plain
 * defaults that this class itself never reads.
 */
namespace OBNELIN.ScanfieldCalibrator.Device;

/// <summary>
/// An instance is tied to the static table only through its constructor and its AxisID setter, so
/// two instances with different axis IDs share whichever codes were written last.
/// </summary>
public class TechnosoftConfig
{
    /// <summary>
    /// Enum values are codes 0..4, not baud rates; the name gives the rate.
    /// </summary>
    public enum BaudRate
    {
        _9600   = 0,
        _19200  = 1,
        _38400  = 2,
        _57600  = 3,
        _115200 = 4
    }

    /// <summary>
    /// The default is code 4, the highest member; the property stores that code, so anything
    /// needing the numeric rate has to map it from the member.
    /// </summary>
    public BaudRate Baudrate { get; set; } = BaudRate._115200;
    /// <summary>
    /// The name is kept as given; this class does not check that such a port exists.
    /// </summary>
    public string Port { get; set; } = "COM1";
    /// <summary>
    /// The defaults of 1000 here and 3000 below carry no unit in this class; their meaning is set
    /// by whatever code reads them.
    /// </summary>
    public int CommunicationTimeout { get; set; } = 1000;
    public int TimeForReset { get; set; } = 3000;
    /// <summary>
    /// Axis ID is read in the constructor to build the query op codes, and setting it later (as an
    /// initializer or the settings file does) puts the new ID into them.
    /// </summary>
    public byte AxisID
    {
        // The property initializer writes 0xFF straight into the backing field before the
        // constructor body runs, without going through the setter, so the constructor's query
        // codes start with 0xFF.
        get;
        set
        {
            // The new ID is stored before the codes are rewritten, so AxisID and the table agree
            // once the setter returns.
            field = value;
            // A dictionary read yields a copy of the struct, so each entry is replaced whole with
            // a modified copy. Since & binds tighter than |, the old code is first masked with
            // ~0xFF00000 to clear bits 20 to 27 and then ORed with the new ID shifted left by 20.
            // For example, ID 5 gives 0x500000 whatever ID was there before, and even 255 only
            // reaches 0xFF00000, so no other bits change.
            foreach (var name in new[] { "?APOS", "?SRL", "?SRH" })
                operationDictionary[name] = operationDictionary[name] with { OpCodeWide = operationDictionary[name].OpCodeWide & ~0xFF00000L | (uint)(value << 20) };
        }
    } = 0xFF;

    /// <summary>
    /// Default stage parameters; their units are given only by their names.
    /// </summary>
    public double EncoderResolution { get; set; } = 5E-6;
    public int EncoderInterpolationLevel { get; set; } = 32;
    public double SlowLoopSamplingPeriod { get; set; } = 1E-3;
    public double Ipeak { get; set; } = 20;
    public double HomingAcceleration { get; set; } = 1E-7;
    public double HomingSpeed { get; set; } = 1E-2;
    public double HomePosition { get; set; } = -10000;
    public double MaximumSpeed { get; set; } = 0.5;
    public double CurrentThreshold { get; set; } = 1;
    public double CurrentThresholdTime { get; set; } = 1E6;
    /// <summary>
    /// Held as an int, unlike the doubles around it; nothing in this class uses it.
    /// </summary>
    public int TriggerPeriodAddress { get; set; } = 945;


    /// <summary>
    /// How an operation's argument is encoded; None means the command carries no value.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Entries marked None in the table also leave UnitType unset, so it takes its zero value,
        /// UnitType.None.
        /// </summary>
        None     = 0,
        /// <summary>
        /// Which integer encoding an entry gets is fixed per key in the table, not derived from the
        /// value being sent.
        /// </summary>
        IntegerU = 1,
        IntegerL = 2,
        Decimal  = 3,
    }


    /// <summary>
    /// Physical quantity of the argument, for converting to drive units; None means a raw value.
    /// </summary>
    public enum UnitType
    {
        /// <summary>
        /// None is the zero value, so any table entry that omits UnitType, such as AXISON, gets
        /// None without naming it.
        /// </summary>
        None         = 0,
        Position     = 1,
        Speed        = 2,
        Acceleration = 3,
        /// <summary>
        /// Used by HOMECRT, whose argument is encoded as IntegerU.
        /// </summary>
        Current      = 4,
        /// <summary>
        /// Used by HOMETIME, which is also encoded as IntegerU.
        /// </summary>
        Time         = 5,
    }

    /// <summary>
    /// Either OpCode or OpCodeWide is filled for each entry; the other stays zero.
    /// </summary>
    public struct Operation
    {
        /// <summary>
        /// Because Operation is a struct, changing a property on a value taken from the dictionary
        /// leaves the stored entry unchanged; the copy has to be written back, as the AxisID setter
        /// does. The six-digit literals used for OpCode all start with 00, so they fit in 16 bits;
        /// for example 0x00EA27 is 59943.
        /// </summary>
        public ushort    OpCode     { get; set; }
        /// <summary>
        /// A long is needed because the wide codes use up to twelve hex digits, or 48 bits;
        /// 0xB00500010228 is one such code.
        /// </summary>
        public long      OpCodeWide { get; set; }
        public DataType DataType   { get; set; }
        public UnitType UnitType   { get; set; }
    }

    /// <summary>
    /// Static but rebuilt by every constructor call, so the last TechnosoftConfig created or given
    /// an axis ID decides the axis ID in the query codes for all users.
    /// </summary>
    public static Dictionary<string, Operation> operationDictionary;

    /// <summary>
    /// Maps command mnemonics to op codes; keys are exact strings, including spaces and
    /// punctuation, so a lookup must match them exactly.
    /// </summary>
    public TechnosoftConfig()
    {
        // Assigning the static field here discards the table built by any earlier instance, along
        // with any axis ID its setter wrote. The collection initializer adds entries one by one,
        // so a repeated key would throw ArgumentException during construction. The axis ID is read
        // only at this point: with the default 0xFF, (uint)(0xFF << 20) is 0xFF00000, which is
        // ORed into bits 20 to 27, and those bits are zero in the three base constants. The
        // entries keep only the resulting numbers, so a later change to AxisID reaches them only
        // through its setter.
        operationDictionary = new Dictionary<string, Operation>
        {
            {
                "?APOS", new Operation()
                         {
                             OpCodeWide = (uint)(AxisID << 20) | 0xB00500010228, DataType = DataType.None
                         }
            },
            {
                "AXISID", new Operation()
                          {
                              OpCode     = 0x000801, DataType = DataType.IntegerU, UnitType = UnitType.None
                          }
            },
            {
                "AXISOFF", new Operation()
                           {
                               OpCode = 0x000002, DataType = DataType.None
                           }
            },
            {
                "AXISON", new Operation()
                          {
                              OpCode = 0x000102, DataType = DataType.None
                          }
            },
            {
                "CACC", new Operation()
                        {
                            OpCode     = 0x0024A2, DataType = DataType.Decimal, UnitType = UnitType.Acceleration
                        }
            },
            {
                "CDEC", new Operation()
                        {
                            OpCode     = 0x002658, DataType = DataType.Decimal, UnitType = UnitType.Acceleration
                        }
            },
            {
                "CPA", new Operation()
                       {
                           OpCodeWide = 0x5909FFFF2000, DataType = DataType.None
                       }
            },
            {
                "CPOS", new Operation()
                        {
                            OpCode     = 0x00249E, DataType = DataType.IntegerL, UnitType = UnitType.Position
                        }
            },
            {
                "CPR", new Operation()
                       {
                           OpCodeWide = 0x5909DFFF0000, DataType = DataType.None
                       }
            },
            {
                "CSPD", new Operation()
                        {
                            OpCode     = 0x0024A0, DataType = DataType.Decimal, UnitType = UnitType.Speed
                        }
            },
            {
                "ENDINIT", new Operation()
                           {
                               OpCode = 0x000020, DataType = DataType.None
                           }
            },
            {
                "FAULTR", new Operation()
                          {
                              OpCode = 0x001C04, DataType = DataType.None
                          }
            },
            {
                "GetVersion", new Operation()
                              {
                                  OpCodeWide = 0x00D801, DataType = DataType.IntegerU, UnitType = UnitType.None
                              }
            },
            {
                "HOMECRT", new Operation()
                           {
                               OpCode     = 0x0022AC, DataType = DataType.IntegerU, UnitType = UnitType.Current
                           }
            },
            {
                "HOMEPOS", new Operation()
                           {
                               OpCode     = 0x002792, DataType = DataType.IntegerL, UnitType = UnitType.Position
                           }
            },
            {
                "HOMESPD", new Operation()
                           {
                               OpCode     = 0x002794, DataType = DataType.Decimal, UnitType = UnitType.Speed
                           }
            },
            {
                "HOMETIME", new Operation()
                            {
                                OpCode     = 0x0022AD, DataType = DataType.IntegerU, UnitType = UnitType.Time
                            }
            },
            {
                "HOMING 1", new Operation()
                            {
                                OpCode = 0x00EA01, DataType = DataType.None
                            }
            },
            {
                "HOMING 17", new Operation()
                             {
                                 OpCode = 0x00EA11, DataType = DataType.None
                             }
            },
            {
                "HOMING 39", new Operation()
                             {
                                 OpCode = 0x00EA27, DataType = DataType.None
                             }
            },
            {
                "MASTERID", new Operation()
                            {
                                OpCode     = 0x002327, DataType = DataType.IntegerU, UnitType = UnitType.None
                            }
            },
            {
                "!MC", new Operation()
                       {
                           OpCode = 0x00700F, DataType = DataType.None
                       }
            },
            {
                "MODE PP", new Operation()
                           {
                               OpCodeWide = 0x5909BFC18701, DataType = DataType.None
                           }
            },
            {
                "PING", new Operation()
                        {
                            OpCodeWide = 0xD60000110000, DataType = DataType.None
                        }
            },
            {
                "POSTRIGG1", new Operation()
                             {
                                 OpCode     = 0x00271A, DataType = DataType.IntegerL, UnitType = UnitType.None
                             }
            },
            {
                "POSTRIGG2", new Operation()
                             {
                                 OpCode     = 0x00271C, DataType = DataType.IntegerL, UnitType = UnitType.None
                             }
            },
            {
                "POSTRIGG3", new Operation()
                             {
                                 OpCode     = 0x00271E, DataType = DataType.IntegerL, UnitType = UnitType.None
                             }
            },
            {
                "POSTRIGG4", new Operation()
                             {
                                 OpCode     = 0x002720, DataType = DataType.IntegerL, UnitType = UnitType.None
                             }
            },
            {
                "RESET", new Operation()
                         {
                             OpCode = 0x000402, DataType = DataType.None
                         }
            },
            {
                "SCIBR", new Operation()
                         {
                             OpCode     = 0x000820, DataType = DataType.IntegerU, UnitType = UnitType.None
                         }
            },
            {
                "SRB ICR", new Operation()
                           {
                               OpCode     = 0x005904, DataType = DataType.IntegerL, UnitType = UnitType.None
                           }
            },
            {
                "SRB ISR", new Operation()
                           {
                               OpCode     = 0x005906, DataType = DataType.IntegerL, UnitType = UnitType.None
                           }
            },
            {
                "?SRL", new Operation()
                        {
                            OpCodeWide = (uint)(AxisID << 20) | 0xB0040001090E, DataType = DataType.None
                        }
            },
            {
                "?SRH", new Operation()
                        {
                            OpCodeWide = (uint)(AxisID << 20) | 0xB0040001090F, DataType = DataType.None
                        }
            },
            {
                "SRH_MASK", new Operation()
                            {
                                OpCode     = 0x002363, DataType = DataType.IntegerU, UnitType = UnitType.None
                            }
            },
            {
                "SRL_MASK", new Operation()
                            {
                                OpCode     = 0x002362, DataType = DataType.IntegerU, UnitType = UnitType.None
                            }
            },
            {
                "STOP", new Operation()
                        {
                            OpCode = 0x0001C4, DataType = DataType.None
                        }
            },
            {
                "TUM1", new Operation()
                        {
                            OpCodeWide = 0x5909FFFF4000, DataType = DataType.None
                        }
            },
            {
                "UPD", new Operation()
                       {
                           OpCode = 0x000108, DataType = DataType.None
                       }
            },
            {
                "WAIT!", new Operation()
                         {
                             OpCode = 0x000408, DataType = DataType.None
                         }
            },
        };
    }
}
