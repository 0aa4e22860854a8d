// Stands in for the vendor framework's edge triggers R_TRIG, F_TRIG and RD_TRIG (Aitex.Core.Util), PLC style.
namespace Aitex.Core.Util
{
    /// <summary>Rising edge: Q is true after the CLK assignment that turned CLK from false to true.</summary>
    public class R_TRIG
    {
        public bool CLK
        {
            get { return M; }
            set
            {
                Q = value && !M;
                M = value;
            }
        }

        /// <summary>The last CLK.</summary>
        public bool M { get; private set; }

        public bool Q { get; private set; }

        public bool RST
        {
            set
            {
                if (value)
                {
                    M = false;
                    Q = false;
                }
            }
        }
    }

    /// <summary>Falling edge: Q is true after the CLK assignment that turned CLK from true to false.</summary>
    public class F_TRIG
    {
        private bool _m;

        public bool CLK
        {
            set
            {
                Q = !value && _m;
                _m = value;
            }
        }

        public bool Q { get; private set; }
    }

    /// <summary>Both edges: R on a rising one, T on a falling one.</summary>
    public class RD_TRIG
    {
        private bool _m;

        public bool CLK
        {
            set
            {
                R = value && !_m;
                T = !value && _m;
                _m = value;
            }
        }

        public bool R { get; private set; }

        public bool T { get; private set; }
    }
}
