using UnityEngine;

namespace SCTCommon;

// Langue des textes : le français si le système est en français, l'anglais sinon.
internal static class Lang
{
    public static bool IsFrench => Application.systemLanguage == SystemLanguage.French;

    public static string Pick(string fr, string en) => IsFrench ? fr : en;
}
