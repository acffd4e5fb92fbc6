/*
 * Chooses the follow-up on authority: EternalWings when grounded, StraightDownDandy when airborne.
 */
using EntityStates;

namespace SlayerMod
{
  public class WingsOrDive : BaseState
  {
    public override void OnEnter()
    {
      base.OnEnter();
      if(isAuthority) outer.SetNextState(isGrounded ? new EternalWings() : new StraightDownDandy());
    }
  }
}
