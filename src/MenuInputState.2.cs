/*
 * Closing keeps input blocked until at least two frames later with nothing held; Reset clears both
 * flags at once.
 */
namespace AstralSkies;
internal sealed class MenuInputState{
 public bool Open{get;private set;}
 public bool Blocked{get;private set;}
 int releaseAfter;
 public void Show(){Open=true;Blocked=true;}
 public void Close(int frame){if(!Open)return;Open=false;releaseAfter=frame+1;}
 public void Tick(int frame,bool held){if(!Open&&Blocked&&frame>releaseAfter&&!held)Blocked=false;}
 public void Reset(){Open=Blocked=false;}
}
