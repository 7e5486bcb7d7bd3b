/*
 * Auto-repeat for one held button: the first repeat comes 0.4 s after Begin, then one every 0.08
 * s, until release or leaving stops it.
 */
namespace AstralSkies {
internal sealed class ButtonRepeat {
 double next;bool stopped;
 public string Key{get;private set;}
 public void Begin(string key,double now){Key=key;next=now+0.4;stopped=false;}
 public bool Tick(string key,double now,bool held,bool inside){
  if(Key!=key)return false;
  if(!held||!inside){stopped=true;return false;}
  if(stopped||now<next)return false;
  next=now+0.08;return true;
 }
 public void Reset(){Key=null;stopped=false;next=0;}
}
}
