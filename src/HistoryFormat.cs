/*
 * History entry formats, with lowercase members grouped as cast, act, local act and discard.
 */
namespace BrisaTec.Ccg
{
  public enum HistoryFormat
  {
    none,
    cast_avo,
    cast_av,
    act_avo,
    act_av,
    act_ao,
    act_ult,
    local_act_avo,
    local_act_av,
    local_act_ao,
    local_act_ult,
    discard_voa,
  }
}
