using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
}
