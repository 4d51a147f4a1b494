/*
 * Two enumerations: the kinds of AI decision, with None as the zero default, and the AI variant
 * types.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public enum AIDecisionType
  {
    None = 0,
    Burn,
    Play,
    Act,
  }

  public enum AIType
  {
    Default,
    MonteCarlo,
    MonteCarloExperimental,
    Tutorial01,
    Tutorial02,
    Tutorial03,
    StoryTutorial01,
    StoryTutorial02,
    StoryTutorial03,
    StoryTutorial04,
  }
}
