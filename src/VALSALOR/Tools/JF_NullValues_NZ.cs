/*
 * Null-coalescing helpers that treat both a null reference and DBNull.Value as missing and return
 * a caller-supplied fallback in that case. The generic Nz passes a present value on to
 * JF_Tools.CTypeTryDefault together with the fallback.
 */
using System;

namespace VALSALOR.Tools
{
    public sealed class JF_NullValues_NZ
    {
        public class NullValues
        {
            public static object Nz(object ObjectToTest, object NullValue)
            {
                if (NullValues.IsNull(ObjectToTest))
                {
                    return NullValue;
                }

                // The value is returned unchanged, for example Nz("a", 0) gives "a", while
                // Nz(DBNull.Value, 0) gives 0.
                return ObjectToTest;
            }

            public static t Nz<t>(object ObjectToTest, t NullValue)
            {
                if (NullValues.IsNull(ObjectToTest))
                {
                    return NullValue;
                }
                // NullValue is passed by ref, so this call may read it or replace it. The result
                // of this call, not ObjectToTest itself, is what Nz returns.
                return JF_Tools.CTypeTryDefault<t>(ObjectToTest, ref NullValue);
            }

            public static bool IsNull(object ObjectToTest)
            {
                if (ObjectToTest == null)
                {
                    return true;
                }
                // Equals runs on ObjectToTest's own type, so DBNull.Value itself matches and other
                // values are compared using their own Equals.
                if (ObjectToTest.Equals(DBNull.Value))
                {
                    return true;
                }
                return false;
            }
        }
    }
}
