using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
namespace GameOrient{
/// <summary>
/// GPU instanced loose stones: the scree on steep ground and below the cliffs, or the stones
/// along the stream banks. Kept in square tiles so only those in view and in reach are drawn,
/// the near ones with the finer shapes.
/// </summary>
public sealed class Scree:IDisposable{
 const int Shapes=5;
 const float Tile=64,Near=45,Far=180;
 public sealed class Plan{internal List<(Bounds Box,Vector3 Half,Vector4[][] Data)> Tiles;
  internal TreeModels.ModelData[] Models,Simple;}
 /// <summary>
 /// The scree stones, from the world's Scree field: on each cell where it is above 0.15, about
 /// 1.6 stones a square metre where it is full, fewer where it thins, larger where it is thick.
 /// </summary>
 public static Plan Prepare(World w){
  int n=w.Size,tiles=(n+(int)Tile-1)/(int)Tile;
  var rows=new List<(Bounds,Vector3,Vector4[][])>[tiles];
  Parallel.For(0,tiles,ty=>{
   rows[ty]=new List<(Bounds,Vector3,Vector4[][])>();
   for(int tx=0;tx<tiles;tx++){
    var l=New();
    for(int y=ty*(int)Tile;y<Math.Min(n,(ty+1)*(int)Tile);y++)
    for(int x=tx*(int)Tile;x<Math.Min(n,(tx+1)*(int)Tile);x++){
     int a=w.Scree[y*n+x];if(a<40)continue;
     float amount=a/255f,want=amount*1.6f;
     for(int k=0;k<3&&k<want;k++){
      uint h=Px.Hash(x*3+k*7919,y*5+k*104729);
      if(want-k<1&&(h>>24)/255f>=want-k)continue;
      float sx=x+(h&255)/256f,sy=y+(h>>8&255)/256f;
      if(Things.Covers(sx,sy,0.2f))continue;
      Add(l,w,sx,sy,(0.12f+0.33f*amount)*(0.6f+0.8f*(h>>16&255)/255f),h);
     }
    }
    Keep(rows[ty],l,tx,ty);
   }
  });
  return Finish(rows);
 }
 /// <summary>
 /// The stones along the stream banks: every 0.6 m down each stream, on either bank at the
 /// water's edge, more of them and larger where the water runs fast; none in lakes and on
 /// bridges. Null when the world has no streams.
 /// </summary>
 public static Plan PrepareBanks(World w){
  if(w.Flow.Count==0)return null;
  int tiles=(w.Size+(int)Tile-1)/(int)Tile;
  var cells=new Dictionary<(int,int),List<Vector4>[]>();
  for(int f=0;f<w.Flow.Count;f++){
   var line=w.Flow[f];var info=w.FlowInfo[f];
   float left=0;
   for(int i=1;i<line.Length;i++){
    float dx=line[i].X-line[i-1].X,dy=line[i].Y-line[i-1].Y,len=Mathf.Sqrt(dx*dx+dy*dy);
    if(len<1e-4f)continue;
    float nx=-dy/len,ny=dx/len;
    for(;left<len;left+=0.6f){
     float t=left/len,half=Mathf.Lerp(info[i-1].edge,info[i].edge,t),speed=Mathf.Lerp(info[i-1].level,info[i].level,t);
     if(Mathf.Lerp(info[i-1].flow,info[i].flow,t)>=1f)continue;
     float cx=line[i-1].X+dx*t,cy=line[i-1].Y+dy*t;
     foreach(int side in new[]{-1,1}){
      uint h=Px.Hash((int)(cx*17)+side*31,(int)(cy*13)+f);
      if((h>>24)/255f>=Mathf.Clamp(0.2f+0.2f*speed,0.2f,0.85f))continue;
      float off=half+((h>>16&255)/255f*0.5f-0.15f);
      float sx=cx+nx*side*off,sy=cy+ny*side*off;
      if(sx<1||sy<1||sx>w.Size-2||sy>w.Size-2||w.OnBridge(sx,sy,0.5f)!=null)continue;
      int key=(int)(sx/Tile);int row=(int)(sy/Tile);
      if(!cells.TryGetValue((key,row),out var l))cells[(key,row)]=l=New();
      Add(l,w,sx,sy,(0.1f+0.06f*Mathf.Min(speed,3f))*(0.6f+0.8f*(h&255)/255f),h);
     }
    }
    left-=len;
   }
  }
  if(cells.Count==0)return null;
  var rows=new List<(Bounds,Vector3,Vector4[][])>[tiles];
  for(int t=0;t<tiles;t++)rows[t]=new List<(Bounds,Vector3,Vector4[][])>();
  foreach(var kv in cells)Keep(rows[kv.Key.Item2],kv.Value,kv.Key.Item1,kv.Key.Item2);
  return Finish(rows);
 }
 static List<Vector4>[] New(){var l=new List<Vector4>[Shapes];for(int k=0;k<Shapes;k++)l[k]=new List<Vector4>();return l;}
 // A stone of size s, turned and shaped by the hash, sunk a little into the ground.
 static void Add(List<Vector4>[] l,World w,float x,float y,float s,uint h){
  var m=l[(h>>4)%(uint)Shapes];
  m.Add(new Vector4(x,w.Height(x,y)-s*0.15f,-y,(h>>12&255)/255f*6.2831855f));
  m.Add(new Vector4(s,s*0.7f,1,1));
 }
 static void Keep(List<(Bounds,Vector3,Vector4[][])> row,List<Vector4>[] l,int tx,int ty){
  float lo=float.MaxValue,hi=float.MinValue;int count=0;
  foreach(var m in l)for(int i=0;i<m.Count;i+=2){lo=Math.Min(lo,m[i].y);hi=Math.Max(hi,m[i].y);count++;}
  if(count==0)return;
  var size=new Vector3(Tile+2,hi-lo+2,Tile+2);
  row.Add((new Bounds(new Vector3((tx+0.5f)*Tile,(lo+hi)/2,-(ty+0.5f)*Tile),size),size*0.5f,Array.ConvertAll(l,v=>v.ToArray())));
 }
 static Plan Finish(List<(Bounds,Vector3,Vector4[][])>[] rows){
  var all=new List<(Bounds,Vector3,Vector4[][])>();foreach(var r in rows)all.AddRange(r);
  var models=new TreeModels.ModelData[Shapes];var simple=new TreeModels.ModelData[Shapes];
  for(int k=0;k<Shapes;k++){models[k]=TreeModels.ScreeStone(k,false);simple[k]=TreeModels.ScreeStone(k,true);}
  return new Plan{Tiles=all,Models=models,Simple=simple};
 }
 sealed class Shape{public ComputeBuffer Inst;public int Kind,Count;
  public readonly MaterialPropertyBlock Props=new MaterialPropertyBlock();}
 readonly List<(Bounds Box,Vector3 Half,List<Shape> Shapes)> tiles=new List<(Bounds,Vector3,List<Shape>)>();
 readonly TreeModels.Model[] models,simple;
 readonly Material mat;
 readonly Plane[] planes=new Plane[6];
 public Scree(Plan p,Shader shader){
  mat=Forest.Instanced(shader,Texture2D.whiteTexture,-1,Color.black,"Steinur",1,0,0);
  models=Array.ConvertAll(p.Models,m=>m.ToModel());simple=Array.ConvertAll(p.Simple,m=>m.ToModel());
  foreach(var (box,half,data) in p.Tiles){
   var l=new List<Shape>();
   // A zero gives an empty buffer; Graphics.DrawMeshInstancedProcedural fails on it.
   for(int k=0;k<data.Length;k++)if(data[k].Length>0){
    var s=new Shape{Kind=k,Count=data[k].Length/2,Inst=new ComputeBuffer(data[k].Length,16)};
    s.Inst.SetData(data[k]);
    s.Props.SetBuffer("_Inst",s.Inst);s.Props.SetBuffer("_Visible",Forest.None);
    s.Props.SetFloat("_Indirect",0);
    l.Add(s);
   }
   tiles.Add((box,half,l));
  }
 }
 /// <summary>The tiles within reach and in the camera's view; the finer shapes near the eye.</summary>
 public void Draw(Camera cam){
  GeometryUtility.CalculateFrustumPlanes(cam,planes);
  var eye=cam.transform.position;
  foreach(var (box,e,shapes) in tiles){
   var c=box.center;
   float ox=Math.Max(0,Math.Abs(eye.x-c.x)-e.x),oy=Math.Max(0,Math.Abs(eye.y-c.y)-e.y),oz=Math.Max(0,Math.Abs(eye.z-c.z)-e.z);
   float d=Mathf.Sqrt(ox*ox+oy*oy+oz*oz);
   if(d>Far||!InView(c,e))continue;
   foreach(var s in shapes)
    Graphics.DrawMeshInstancedProcedural((d<Near?models:simple)[s.Kind].Mesh,0,mat,box,s.Count,
     s.Props,d<Near?ShadowCastingMode.On:ShadowCastingMode.Off,true,0,null,LightProbeUsage.BlendProbes);
  }
 }
 // Outside when the whole box lies behind any of the six planes.
 bool InView(Vector3 c,Vector3 e){
  foreach(var p in planes){
   var n=p.normal;
   float r=e.x*Mathf.Abs(n.x)+e.y*Mathf.Abs(n.y)+e.z*Mathf.Abs(n.z);
   if(Vector3.Dot(n,c)+p.distance<-r)return false;
  }
  return true;
 }
 public void Dispose(){
  foreach(var (_,_,shapes) in tiles)foreach(var s in shapes)s.Inst?.Release();
  foreach(var m in models)UnityEngine.Object.Destroy(m.Mesh);
  foreach(var m in simple)UnityEngine.Object.Destroy(m.Mesh);
 }
}
}
