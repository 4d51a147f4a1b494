using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

using BrisaTec.Ccg.Json;

namespace BrisaTec.Ccg
{
}
