/*
 * Converts Unity vectors and quaternions to and from the double-precision RotationMath helpers,
 * returning false when the input cannot form a valid rotation.
 */
using UnityEngine;
namespace AstralSkies {
internal static class UnityRotation {
 private static Astronomy.Vector V(Vector3 v){return new Astronomy.Vector(v.x,v.y,v.z);}
 /// <summary>
 /// result is filled even when the returned flag is false.
 /// </summary>
 public static bool Normalize(Quaternion value,out Quaternion result){double x,y,z,w;var normal=RotationMath.Quaternion(value.x,value.y,value.z,value.w,out x,out y,out z,out w);result=new Quaternion((float)x,(float)y,(float)z,(float)w);return normal;}
 public static bool Look(Vector3 forward,out Quaternion result){double x,y,z,w;var ready=RotationMath.Look(V(forward),new Astronomy.Vector(0,1,0),out x,out y,out z,out w);result=new Quaternion((float)x,(float)y,(float)z,(float)w);return ready;}
 public static bool Billboard(Vector3 direction,Vector3 up,float distance,float scale,out Matrix4x4 result){
  // Rejects a distance or scale that is non-finite or not positive, and any direction and up pair
  // that yields no basis.
  result=Matrix4x4.identity;Astronomy.Vector x,y,z;if(!RotationMath.Finite(distance)||!RotationMath.Finite(scale)||distance<=0||scale<=0||!RotationMath.Basis(V(-direction),V(up),out x,out y,out z))return false;
  // The x and y columns are scaled and z is not; the last column moves the origin distance along
  // the basis's negative z axis.
  result.SetColumn(0,new Vector4((float)x.x*scale,(float)x.y*scale,(float)x.z*scale,0));result.SetColumn(1,new Vector4((float)y.x*scale,(float)y.y*scale,(float)y.z*scale,0));result.SetColumn(2,new Vector4((float)z.x,(float)z.y,(float)z.z,0));result.SetColumn(3,new Vector4(-(float)z.x*distance,-(float)z.y*distance,-(float)z.z*distance,1));return true;
 }
}}
