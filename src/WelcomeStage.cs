/*
 * Orders welcome sequence stages from Init through Close; Init is the default 0.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public enum WelcomeStage
    {
        Init,
        Begin,
        Hearth,
        Magic,
        End,
        Close
    }
}
