/*
 * An extension method that converts an EnrollOptions value to the EnrollOptionsZk member with the
 * matching meaning.
 */
using TorleTor.Enum;

namespace TorleTor
{
    public static class EnrollOptionsExtensions
    {
        public static EnrollOptionsZk ToEnrollOptionsZk(this EnrollOptions value)
        {
            switch (value)
            {
                case EnrollOptions.Add_New:
                    return EnrollOptionsZk.Add_New;

                case EnrollOptions.Auto_ID:
                    return EnrollOptionsZk.Auto_ID;

                case EnrollOptions.Check_ID:
                    return EnrollOptionsZk.Check_ID;

                case EnrollOptions.CHECK_FINGER_AUTO_ID:
                    return EnrollOptionsZk.CHECK_FINGER_AUTO_ID;

                case EnrollOptions.Continue:
                    return EnrollOptionsZk.Continue;

                // Check_Finger maps to the differently spelled CHECK_FINGER member.
                case EnrollOptions.Check_Finger:
                    return EnrollOptionsZk.CHECK_FINGER;

                // Any value not listed above, including an undefined integer cast to the enum,
                // falls back to Add_New instead of throwing.
                default:
                    return EnrollOptionsZk.Add_New;
            }
        }
    }
}
