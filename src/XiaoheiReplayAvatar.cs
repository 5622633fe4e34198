/*
 * Spawns a stationary replay turret and draws it. On the server, Spawn creates the turret, and
 * FixedUpdate fires a fixed number of evenly timed shots that stay on one enemy while it remains
 * valid. After each shot, the turret's pose, muzzle offset, remaining time and shot count are
 * serialized to clients. Each client finds the owner body by network id, builds one
 * XiaoheiReplayAvatar and parents it to the turret, so the figure, halo and seal turn with it as
 * it aims. Spawn instantiates the prefab made by Register, so Register must run first.
 * XiaoheiRoundArt separately builds the seeker round's turned mesh, palette material and trail,
 * caching them after first use.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
//Local visual of the replay: the replay figure with a turning halo behind its
//head and a seal with rising light at its feet; fades in, pulses and fades out.
internal sealed class XiaoheiReplayAvatar : MonoBehaviour {
  /// <summary>
  /// The same height feeds the figure built in Show and the server's muzzle offset in Spawn, so the
  /// drawn barrel and the real shot origin come from one value.
  /// </summary>
  internal const float Height=15f;
  CharacterBody owner;
  float began;
  Transform wheel;
  MeshRenderer figure;
  LineRenderer[] lines;
  Color[] colors;
  Vector3 worldPosition;
  Quaternion worldRotation;
  /// <summary>
  /// Returns null when the replay figure cannot be created, and then builds nothing else.
  /// </summary>
  internal static GameObject Show(CharacterBody body,Vector3 offset,Vector3 direction){
    GameObject echo=XiaoheiModel.CreateReplayFigure(Height,XiaoheiReplaySentry.Duration);
    if(!echo) return null;
    GameObject result=new GameObject("XiaoheiHeavenAndEarthAvatar");
    XiaoheiReplayAvatar behaviour=result.AddComponent<XiaoheiReplayAvatar>();
    behaviour.Build(body,echo,offset,direction);
    return result;
  }
  void Build(CharacterBody body,GameObject echo,Vector3 offset,Vector3 direction){
    owner=body;
    began=Time.time;
    // The direction is flattened to the horizontal plane; a vertical direction projects to zero
    // and normalizes to zero, so its squared length of 0 falls below 0.5 and the body's forward is
    // used instead.
    Vector3 facing=Vector3.ProjectOnPlane(direction,Vector3.up).normalized;
    if(facing.sqrMagnitude<0.5f) facing=body.transform.forward;
    worldRotation=Quaternion.LookRotation(facing);
    worldPosition=body.footPosition+offset;
    transform.SetPositionAndRotation(worldPosition,worldRotation);
    figure=echo.GetComponent<MeshRenderer>();
    echo.transform.SetParent(transform,false);
    // From here on, the figure's tint is set only by this component's LateUpdate.
    echo.GetComponent<XiaoheiEchoMesh>().enabled=false;
    //Halo behind the head; it turns in LateUpdate.
    wheel=new GameObject("CelestialReplayMandala").transform;
    wheel.SetParent(transform,false);
    // The local +Z axis is the facing, so -2.1 puts the halo behind the figure and 8.5 up.
    wheel.localPosition=new Vector3(0f,8.5f,-2.1f);
    RadiantGeometry crown=wheel.gameObject.AddComponent<RadiantGeometry>();
    Color violet=new Color(0.8f,0.3f,2f,0.75f),white=new Color(0.8f,1.7f,2f,0.85f),rune=new Color(0.3f,1.4f,2f,0.8f);
    crown.Ring("HeavenOuterHalo",violet,6.1f,0.22f,Quaternion.identity,Vector3.zero,96);
    crown.Ring("HeavenWhiteRim",white,5.85f,0.055f,Quaternion.identity,Vector3.zero,96);
    crown.Ring("HeavenInnerHalo",rune,4.7f,0.12f,Quaternion.identity,Vector3.zero,80);
    // There are twelve rune arcs 30° apart, each 16° long, plus twelve rays starting at 6.35, just
    // outside the 6.1 halo; rays 0, 3, 6 and 9 reach 7.4, the rest 6.8.
    for(int i=0;i<12;i++){
      crown.Arc("OrbitRunes",rune,5.3f,0.16f,i*30f,16f);
      float angle=i*Mathf.PI/6f;
      Vector3 outward=new Vector3(Mathf.Cos(angle),Mathf.Sin(angle),0f);
      crown.Stroke("HaloCrownRay",violet,0.095f,new[]{
        outward*6.35f,
        outward*(i%3==0?7.4f:6.8f)});
    }
    //Seal around the feet with rising light.
    RadiantGeometry earth=gameObject.AddComponent<RadiantGeometry>();
    // The 90° turn about X lays the rings flat on the ground, lifted slightly so they sit above
    // it.
    earth.Ring("EarthSeal",violet,4.1f,0.18f,Quaternion.Euler(90f,0f,0f),Vector3.up*0.15f,64);
    earth.Ring("EarthCore",rune,3.6f,0.065f,Quaternion.Euler(90f,0f,0f),Vector3.up*0.18f,64);
    for(int i=0;i<6;i++){
      float angle=i*Mathf.PI/3f;
      // Six columns stand at 60° steps on an ellipse 3.7 wide and 2 deep, with heights cycling 9,
      // 11, 13; the width curve tapers each column to nothing at its top.
      Vector3 foot=new Vector3(Mathf.Cos(angle)*3.7f,0.2f,Mathf.Sin(angle)*2f);
      LineRenderer light=earth.Stroke("AscendingLight",new Color(0.4f,0.7f,2f,0.32f),0.22f,new[]{foot,foot+Vector3.up*(9f+(i%3)*2f)});
      light.widthCurve=AnimationCurve.Linear(0f,1f,1f,0f);
    }
    SkillVfxParticles.Burst(transform,rune,32,3.5f,7f,1.4f,true);
    // This runs after every stroke exists. Each start colour is stored as a base, so LateUpdate
    // scales the alpha from the original instead of compounding it every frame.
    lines=GetComponentsInChildren<LineRenderer>();
    colors=new Color[lines.Length];
    for(int i=0;i<lines.Length;i++) colors[i]=lines[i].startColor;
    Destroy(gameObject,XiaoheiReplaySentry.Duration);
    // Calling LateUpdate at once means the first drawn frame is already at age 0, where fade is 0,
    // so nothing pops in at full brightness.
    LateUpdate();
  }
  void LateUpdate(){
    if(!DownedRescue.IsUp(owner)){Destroy(gameObject);return;}
    float age=Time.time-began;
    // Fade rises over 0.16 s and falls over the last 0.25 s; for example, at age 0.08 the first
    // factor is SmoothStep(0.5)=0.5, and at age 3.875 the second is 0.5.
    float fade=Mathf.SmoothStep(0f,1f,age/0.16f)*Mathf.SmoothStep(0f,1f,(XiaoheiReplaySentry.Duration-age)/0.25f);
    // The pulse swings between 0.72 and 1.0 with a period of about 0.2 s.
    float pulse=0.86f+0.14f*Mathf.Sin(age*31f);
    tint.SetColor("_TintColor",new Color(1f,1f,1f,fade*pulse));
    figure.SetPropertyBlock(tint);
    for(int i=0;i<lines.Length;i++){
      Color color=colors[i];
      color.a*=fade*pulse;
      lines[i].startColor=lines[i].endColor=color;
    }
    // The halo spins 24° per second, about 96° over the 4 s life.
    wheel.localRotation=Quaternion.Euler(0f,0f,age*24f);
  }
  MaterialPropertyBlock tint=new MaterialPropertyBlock();
}
//Stationary replay spawned by the server: for four seconds it fires 18 to 36
//evenly spaced 2.5 damage shots at the nearest visible enemy in range. Clients
//build the avatar locally from the synced position, muzzle and remaining time.
public sealed class XiaoheiReplaySentry:NetworkBehaviour{
  /// <summary>
  /// Range is compared as a squared distance, 3600.
  /// </summary>
  internal const float Duration=4f;internal const float Range=60f;
  const float FirstShot=0.18f,LastShot=3.65f;
  static GameObject prefab;
  CharacterBody owner;NetworkInstanceId ownerId;GameObject visual;HurtBox target;
  internal Vector3 Muzzle{get{return transform.TransformPoint(muzzleLocal);}}Vector3 muzzleLocal;
  float began,ends,clientEnds;int total,scheduled,fired;bool initialized;
  /// <summary>
  /// Highlights are clamped to 0..3, giving 18, 24, 30 or 36 shots; for example, 5 gives 36 and -1
  /// gives 18.
  /// </summary>
  internal static int ShotCount(int highlights){return 18+6*Mathf.Clamp(highlights,0,3);}
  internal static void Register(){prefab=PrefabAPI.CreateEmptyPrefab("XiaoheiStationaryGiantReplay",true);prefab.AddComponent<XiaoheiReplaySentry>();}
  /// <summary>
  /// Server only. All fields are set before NetworkServer.Spawn so the initial serialization
  /// carries them. clientEnds and initialized are also set here because a host never runs
  /// OnDeserialize for its own object.
  /// </summary>
  internal static GameObject Spawn(CharacterBody body,Ray aim,int highlights){
    if(!NetworkServer.active||!DownedRescue.IsUp(body))return null;
    Vector3 direction=Vector3.ProjectOnPlane(aim.direction,Vector3.up);
    // If the aim is straight up or down, its flattened direction is near zero and the body's
    // forward is used.
    if(direction.sqrMagnitude<0.001f)direction=body.transform.forward;
    GameObject instance=Object.Instantiate(prefab,body.footPosition,Quaternion.LookRotation(direction));
    XiaoheiReplaySentry sentry=instance.GetComponent<XiaoheiReplaySentry>();
    sentry.owner=body;sentry.ownerId=body.netId;sentry.muzzleLocal=XiaoheiModel.ReplayMuzzle(XiaoheiReplayAvatar.Height);
    sentry.total=ShotCount(highlights);sentry.began=Time.fixedTime;
    sentry.ends=Time.fixedTime+Duration;sentry.clientEnds=Time.time+Duration;sentry.initialized=true;
    NetworkServer.Spawn(instance);CombatStatusHud.Replay(body);
    SkillSpectacle.Emit(SpectacleKind.Replay,instance.transform.position+Vector3.up,aim.direction,Duration);
    NarutoFx.Emit(NarutoEffect.Chidori,instance.transform.position+Vector3.up,Vector3.zero,3f,2f);
    return instance;
  }
  /// <summary>
  /// Yaw-only rotation; returns identity when the target is directly above or below.
  /// </summary>
  static Quaternion Facing(Vector3 direction){direction.y=0f;return direction.sqrMagnitude>0.001f?Quaternion.LookRotation(direction):Quaternion.identity;}
  /// <summary>
  /// A target passes only if it is a live enemy, within Range of the anchor, and Visible or
  /// Revealed. The barrel offset is also turned to face the target by yaw only, and that barrel
  /// point must not sit inside world geometry. Both the line from 1.2 above the anchor and the line
  /// from the barrel to the target must be clear.
  /// </summary>
  internal static bool ValidTarget(CharacterBody shooter,HurtBox hurt,Vector3 anchor,Vector3 barrel){
    if(!shooter||!shooter.teamComponent||!XiaoheiBallistics.IsLiveEnemy(shooter,hurt))return false;
    Vector3 center=hurt.transform.position;if((center-anchor).sqrMagnitude>Range*Range)return false;
    VisibilityLevel visibility=hurt.healthComponent.body.GetVisibilityLevel(shooter);
    if(visibility!=VisibilityLevel.Visible&&visibility!=VisibilityLevel.Revealed)return false;
    Vector3 rotated=anchor+Facing(center-anchor)*barrel;int mask=LayerIndex.world.mask;
    return !Physics.CheckSphere(rotated,0.08f,mask,QueryTriggerInteraction.Ignore)
      &&!Physics.Linecast(anchor+Vector3.up*1.2f,center,mask,QueryTriggerInteraction.Ignore)
      &&!Physics.Linecast(rotated,center,mask,QueryTriggerInteraction.Ignore);
  }
  /// <summary>
  /// Keeps the previous target while it stays valid. Otherwise it picks the nearest valid bullseye;
  /// starting at Range² skips distant ones before the raycasts, and the strict &lt; keeps the first
  /// of equal distances.
  /// </summary>
  internal static HurtBox Acquire(CharacterBody shooter,Vector3 anchor,Vector3 barrel,HurtBox previous){
    if(ValidTarget(shooter,previous,anchor,barrel))return previous;
    HurtBox best=null;float distance=Range*Range;
    foreach(HurtBox hurt in HurtBox.readOnlyBullseyesList){
      if(!hurt)continue;float d=(hurt.transform.position-anchor).sqrMagnitude;
      if(d<distance&&ValidTarget(shooter,hurt,anchor,barrel)){distance=d;best=hurt;}
    }
    return best;
  }
  void FixedUpdate(){
    if(!NetworkServer.active||!initialized)return;
    if(!DownedRescue.IsUp(owner)||Time.fixedTime>=ends){NetworkServer.Destroy(gameObject);return;}
    float age=Time.fixedTime-began;
    // Shot k is due at 0.18 + k·3.47/(total−1); with 18 shots the spacing is about 0.204 s, from
    // 0.18 to 3.65. The loop catches up when one tick passes several deadlines.
    while(scheduled<total&&age>=FirstShot+scheduled*(LastShot-FirstShot)/(total-1)){
      // The slot is counted before the target check, so a slot with no target is skipped and fired
      // can end below total.
      scheduled++;target=Acquire(owner,transform.position,muzzleLocal,target);if(!target)continue;
      // Turning the turret first makes Muzzle match the yaw-rotated barrel point that ValidTarget
      // checked.
      Vector3 center=target.transform.position;transform.rotation=Facing(center-transform.position);
      Vector3 muzzle=Muzzle,direction=(center-muzzle).normalized;
      XiaoheiBallistics.Fire(owner,new Ray(muzzle,direction),muzzle,2.5f,DamageTypeCombo.GenericSpecial,
        XiaoheiCombat.ReplayTracer,false,false,NarutoEffect.BoltImpact,1.4f,1f,0.05f);
      if(XiaoheiCombat.MuzzleFlash)EffectManager.SpawnEffect(XiaoheiCombat.MuzzleFlash,new EffectData{origin=muzzle,rotation=Util.QuaternionSafeLookRotation(direction),scale=2f},true);
      // Marking the turret dirty resends its state, and with a send interval of 0 the update goes
      // out without waiting.
      fired++;SetDirtyBit(1u);
    }
  }
  public override float GetNetworkSendInterval(){return 0f;}
  /// <summary>
  /// Full state is written every time; OnDeserialize must read the fields in this exact order.
  /// Remaining time is sent instead of an end time, because the client adds it to its own clock.
  /// </summary>
  public override bool OnSerialize(NetworkWriter writer,bool initialState){
    writer.Write(ownerId);writer.Write(transform.position);writer.Write(transform.rotation);
    writer.Write(muzzleLocal);writer.Write(Mathf.Max(0f,ends-Time.fixedTime));writer.Write(fired);
    return true;
  }
  public override void OnDeserialize(NetworkReader reader,bool initialState){
    ownerId=reader.ReadNetworkId();Vector3 position=reader.ReadVector3();Quaternion rotation=reader.ReadQuaternion();
    transform.SetPositionAndRotation(position,rotation);muzzleLocal=reader.ReadVector3();
    clientEnds=Time.time+reader.ReadSingle();fired=reader.ReadInt32();initialized=true;
  }
  void LateUpdate(){
    if(!initialized||!NetworkClient.active||Time.time>=clientEnds)return;
    // Only the owner's id is synced, so the body is looked up lazily until its object exists on
    // this client.
    if(!owner){GameObject local=ClientScene.FindLocalObject(ownerId);if(local)owner=local.GetComponent<CharacterBody>();}
    if(!DownedRescue.IsUp(owner))return;
    if(!visual){
      // The offset makes Build's footPosition+offset land on the turret; the avatar is then
      // reparented and zeroed so it follows the turret's aiming turns.
      visual=XiaoheiReplayAvatar.Show(owner,transform.position-owner.footPosition,transform.forward);
      visual.transform.SetParent(transform,true);visual.transform.localPosition=Vector3.zero;
      visual.transform.localRotation=Quaternion.identity;
    }
  }
}
//Mesh, palette material and exhaust trail of the seeker round.
static class XiaoheiRoundArt{
  internal static readonly Color Core=new Color32(174,255,242,255),Amber=new Color32(255,174,66,255);
  static Material glow;
  /// <summary>
  /// The material is created on first use and again if the cached one has been destroyed.
  /// </summary>
  internal static Material Glow{get{if(!glow)glow=CombatVisuals.Stroke("XiaoheiLightTrail");return glow;}}
  static Mesh round;
  static Material jacket;
  /// <summary>
  /// The order is the palette column index and must match the colours array in MakeJacket.
  /// </summary>
  enum Finish{Graphite,Titanium,Teal,Core,Amber}
  /// <summary>
  /// 32 sides make each step π/16, or 11.25°.
  /// </summary>
  const int Sides=32;
  internal static void Attach(Transform parent,float visualSpeed=85f){
    if(!round)round=BuildRound();
    if(!jacket)jacket=MakeJacket();
    parent.gameObject.AddComponent<MeshFilter>().sharedMesh=round;
    MeshRenderer renderer=parent.gameObject.AddComponent<MeshRenderer>();
    renderer.sharedMaterial=jacket;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
    Transform exhaust=new GameObject("XiaoheiCoreExhaust").transform;
    exhaust.SetParent(parent,false);exhaust.localPosition=Vector3.back*0.4f;
    TrailRenderer trail=exhaust.gameObject.AddComponent<TrailRenderer>();
    trail.sharedMaterial=Glow;
    // The trail time times the speed gives about 3.8 units of trail, capped at 0.052 s; at the
    // default 85 the time is 0.0447 s, while at 50 the 0.076 s is capped to 0.052.
    trail.time=Mathf.Min(0.052f,3.8f/Mathf.Max(1f,visualSpeed));
    trail.minVertexDistance=0.08f;trail.startWidth=0.12f;trail.endWidth=0.012f;
    trail.startColor=Core;trail.endColor=new Color(0.12f,0.74f,0.76f,0f);
    trail.numCapVertices=4;trail.numCornerVertices=4;
    trail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;trail.receiveShadows=false;
  }
  /// <summary>
  /// This builds a 5×32 texture; index angle·5+i puts the side in the row and the finish in the
  /// column. The light factor 0.73+0.27·cos(…) ranges from 0.46 to 1. Core and Amber only dim to
  /// about 0.87 through the Lerp. Emission is full Core, Amber at 0.48, and black for the rest.
  /// </summary>
  static Material MakeJacket(){
    Color[] colors={new Color32(34,51,61,255),new Color32(178,200,200,255),new Color32(48,172,176,255),Core,Amber};
    Color32[] pixels=new Color32[Sides*colors.Length],emission=new Color32[pixels.Length];
    for(int angle=0;angle<Sides;angle++)for(int i=0;i<colors.Length;i++){
      float light=0.73f+0.27f*Mathf.Cos((angle+.5f)*(Mathf.PI/16f)-2.1f);bool glowing=i==(int)Finish.Core || i==(int)Finish.Amber; Color color=colors[i]*(glowing ? Mathf.Lerp(.76f,1f,light) : light);color.a=1f;
      pixels[angle*colors.Length+i]=color;emission[angle*colors.Length+i]=glowing?(Color32)(colors[i]*(i==(int)Finish.Core?1f:.48f)):new Color32(0,0,0,255);
    }
    Texture2D palette=new Texture2D(colors.Length,Sides,TextureFormat.RGBA32,false){name="XiaoheiRoundPalette",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
    palette.SetPixels32(pixels);palette.Apply(false,false);
    Texture2D glowMap=new Texture2D(colors.Length,Sides,TextureFormat.RGBA32,false){name="XiaoheiRoundEmission",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
    glowMap.SetPixels32(emission);glowMap.Apply(false,false);
    return CombatVisuals.Surface("XiaoheiSeekerJacket",palette,.58f,glowMap,1.2f);
  }
  /// <summary>
  /// Each band adds four unshared vertices per side. A side whose radius is 0 drops its degenerate
  /// triangle, so the first band closes the tail disc and the last closes the nose tip. z may step
  /// back, as from -.385 to -.39.
  /// </summary>
  static Mesh BuildRound(){
    List<Vector3> points=new List<Vector3>();List<Vector2> uvs=new List<Vector2>();List<int> triangles=new List<int>();
    Vector3[] directions=new Vector3[Sides];
    for(int angle=0;angle<Sides;angle++){float radians=angle*(Mathf.PI/16f);directions[angle]=new Vector3(Mathf.Cos(radians),Mathf.Sin(radians),0f);}
    //The round is turned from rings of (z, radius) along +Z, each band
    //joining the previous ring to the next one.
    float z=-.4f,radius=0f;
    void Band(float nextZ,float nextRadius,Finish finish,bool windows=false){
      for(int angle=0;angle<Sides;angle++){
        int next=(angle+1)%Sides,origin=points.Count;
        points.Add(Vector3.forward*z+directions[angle]*radius);
        points.Add(Vector3.forward*z+directions[next]*radius);
        points.Add(Vector3.forward*nextZ+directions[next]*nextRadius);
        points.Add(Vector3.forward*nextZ+directions[angle]*nextRadius);
        // On the windowed band, sides 0, 1, 8, 9, 16, 17, 24 and 25 take the Core colour, giving
        // four windows two sides wide.
        Finish shade=windows&&angle%8<2?Finish.Core:finish;
        // The 5 must match the palette width. The +.5 centres each UV on its texel.
        Vector2 uv=new Vector2(((int)shade+.5f)/5f,(angle+.5f)/Sides);
        for(int i=0;i<4;i++)uvs.Add(uv);
        if(radius>0){triangles.AddRange(new[]{origin,origin+1,origin+2});}
        if(nextRadius>0){triangles.AddRange(new[]{origin,origin+2,origin+3});}
      }
      radius=nextRadius;z=nextZ;
    }
    Band(-.4f,.068f,Finish.Core);
    Band(-.385f,.098f,Finish.Teal);
    Band(-.39f,.128f,Finish.Graphite);
    Band(-.366f,.145f,Finish.Titanium);
    Band(-.323f,.145f,Finish.Graphite);
    Band(-.305f,.12f,Finish.Graphite);
    Band(-.264f,.12f,Finish.Teal);
    Band(-.244f,.146f,Finish.Titanium);
    Band(.032f,.151f,Finish.Graphite,true);
    Band(.064f,.146f,Finish.Titanium);
    Band(.082f,.163f,Finish.Titanium);
    Band(.092f,.177f,Finish.Amber);
    Band(.126f,.177f,Finish.Amber);
    Band(.139f,.163f,Finish.Titanium);
    Band(.155f,.139f,Finish.Amber);
    Band(.207f,.13f,Finish.Teal);
    Band(.278f,.113f,Finish.Teal);
    Band(.343f,.084f,Finish.Core);
    Band(.382f,.055f,Finish.Core);
    Band(.401f,.031f,Finish.Core);
    Band(.408f,0f,Finish.Core);
    Mesh result=new Mesh{name="XiaoheiSeekerRound"};
    result.SetVertices(points);result.SetUVs(0,uvs);result.SetTriangles(triangles,0);
    CombatVisuals.SmoothNormals(result,48f);
    result.RecalculateBounds();
    return result;
  }
}
}
