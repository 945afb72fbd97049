namespace ZendeNia.CsInterface.Linux.Framegrabber
{
    // Native types of libfglib5 as seen from C#: opaque handles that are only passed by pointer,
    // plain enums, and the integer types with the widths they have on 64-bit Linux.

    public struct Fg_Struct { }
    public struct dma_mem { }
    public struct ShadingMaster { }
    public struct VAdevice { }
    public struct fpga_design { }
    public struct fg_event_info { }
    public struct fg_event_data { }
    public struct RegisterInfo { }
    public struct FgApcControl { }

    public enum FgParamTypes { }
    public enum FgProperty { }
    public enum Fg_Info_Selector { }
    public enum FgAppletStringProperty { }
    public enum FgAppletIteratorSource { }
    public enum FgAppletIntProperty { }
    public enum FgApcControlFlags { }

    /// <summary>size_t: unsigned, pointer-sized.</summary>
    public struct size_t
    {
        private nuint _value;

        public static explicit operator size_t(uint value) => new() { _value = value };
        public static explicit operator ulong(size_t value) => value._value;
    }

    /// <summary>frameindex_t: signed 64-bit on 64-bit Linux.</summary>
    public struct frameindex_t
    {
        private long _value;

        public static explicit operator frameindex_t(long value) => new() { _value = value };
        public static explicit operator long(frameindex_t value) => value._value;
    }
}
