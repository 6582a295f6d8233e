/*
 * Places boulders for GPU instancing in two stages: Prepare sorts the world's boulders into five
 * per-shape instance arrays and builds the shape models, then the constructor uploads each
 * non-empty array to a compute buffer bound through a property block. Draw issues one procedural
 * instanced draw per shape, and Dispose releases the buffers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace GameOrient{
/// <summary>
/// GPU instanced boulders.
/// </summary>
public sealed class Boulders:IDisposable{
 public sealed class Plan{internal Bounds Bounds;internal Vector4[][] Data;internal TreeModels.ModelData[] Models;}
 /// <summary>
 /// Five shapes, CPU side.
 /// </summary>
 public static Plan Prepare(World w){
  int nKind=5;
  var l=new List<Vector4>[nKind];for(int k=0;k<nKind;k++)l[k]=new List<Vector4>();
  foreach(var f in w.Boulders){
   float s=f.Size;uint h=Forest.Hash(f.X,f.Y);
   // The low 8 bits of the hash give the yaw (h&255 of 128 gives about pi radians), and the bits
   // from 8 up pick one of the five shapes.
   float ry=(h&255)/255f*6.2831855f;
   var m=l[(h>>8)%(uint)nKind];
   // Seat at the low end of the slope so the stone does not float on the side
   // its own hump faces.
   float y=w.Height(f.X,f.Y),r=s*0.75f;
   // With size 2, this samples eight points at radius 1.5 and keeps the lowest height.
   for(int i=0;i<8;i++){float a=i*6.2831855f/8;y=Math.Min(y,w.Height(f.X+Mathf.Cos(a)*r,f.Y+Mathf.Sin(a)*r));}
   // Each instance takes two Vector4s: position with world Y negated into Z plus yaw, then scale.
   m.Add(new Vector4(f.X,y+s*0.12f,-f.Y,ry));m.Add(new Vector4(s*1.5f,s*1.2f,1,1));
  }
  var models=new TreeModels.ModelData[nKind];
  for(int k=0;k<nKind;k++)models[k]=TreeModels.Boulder(k);
  return new Plan{Bounds=Forest.Everywhere(w),
   Data=Array.ConvertAll(l,v=>v.ToArray()),Models=models};
 }
 sealed class Shape{public ComputeBuffer Inst;public TreeModels.Model Model;public int Count;
  public readonly MaterialPropertyBlock Props=new MaterialPropertyBlock();}
 readonly List<Shape> shapes=new List<Shape>();
 readonly Material mat;readonly Bounds bounds;
 public Boulders(Plan p,Shader shader){
  mat=Forest.Instanced(shader,Texture2D.whiteTexture,-1,Color.black,"Stein",1,0,0);
  bounds=p.Bounds;
  // A zero gives an empty buffer; Graphics.DrawMeshInstancedProcedural fails on it.
  for(int k=0;k<p.Data.Length;k++)if(p.Data[k].Length>0){
   // Count halves the length because each instance takes two Vector4s, and the stride of 16 is one
   // Vector4's size in bytes.
   var s=new Shape{Model=p.Models[k].ToModel(),Count=p.Data[k].Length/2,
    Inst=new ComputeBuffer(p.Data[k].Length,16)};
   s.Inst.SetData(p.Data[k]);
   s.Props.SetBuffer("_Inst",s.Inst);s.Props.SetBuffer("_Visible",Forest.None);
   s.Props.SetFloat("_Indirect",0);
   shapes.Add(s);
  }
 }
 public void Draw(){
  foreach(var s in shapes)
   Graphics.DrawMeshInstancedProcedural(s.Model.Mesh,0,mat,bounds,s.Count,
    s.Props,ShadowCastingMode.On,true,0,null,LightProbeUsage.BlendProbes);
 }
 public void Dispose(){foreach(var s in shapes)s.Inst?.Release();}
}
}
