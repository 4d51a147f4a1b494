/*
 * Panel that adds only a single proxy button to XPanel.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg 
{
  public class DeclineActionPanel : XPanel
  {
    public ProxyButton Button;
  }
}
