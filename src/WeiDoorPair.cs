/*
 * A networked pair of linked door openings moves same-team player bodies from one opening to the
 * other when their motion in a physics tick passes through either aperture. On the server,
 * FixedUpdate remembers each body's last core position and arms the body once it stands outside
 * both release boxes. A crossing then calls Move, which repositions the body and appends a Warp
 * record. Warps are serialized as a growing list, and clients replay new entries in Deliver for
 * the bodies they control. The pair registers itself in WeiPortal.Pairs when it starts and removes
 * itself when destroyed.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
public sealed class WeiDoorPair : NetworkBehaviour {
		/// <summary>
		/// inverse maps world offsets into the door's local frame, where axis becomes local
		/// forward; ends is the fixed-time stamp after which travel is refused and the server
		/// destroys the pair.
		/// </summary>
		internal Vector3 first, second, axis; Quaternion inverse; TeamIndex team; NetworkInstanceId maker; CharacterBody owner; float ends; bool bondUsed;
		/// <summary>
		/// delivered is the index of the next warp Deliver has not applied yet. lastWarpFrame holds
		/// the frame of a server-side move of a body the server has no authority over, and
		/// destruction is skipped during that frame.
		/// </summary>
		readonly List<Warp> warps=new List<Warp>(); readonly Dictionary<CharacterBody,Visitor> visits=new Dictionary<CharacterBody,Visitor>(); int delivered, lastWarpFrame=-1;
		/// <summary>
		/// Aperture is a thin slab (0.24 deep) used for the crossing test. Release is wider and
		/// deeper, and a body must leave it before it can cross again.
		/// </summary>
		static readonly Bounds Aperture=new Bounds(Vector3.zero,new Vector3(1.95f,2.55f,.24f)), Release=new Bounds(Vector3.zero,new Vector3(2.17f,2.78f,1.02f));
		const float Lifetime=3f; static Material frameMaterial;
		sealed class Visitor { internal Vector3 previous; internal bool armed; }
		struct Warp { internal NetworkInstanceId id; internal Vector3 root; internal bool opening; }
		internal void Initialize(CharacterBody source,Vector3 a,Vector3 b,Vector3 direction) { owner=source; team=owner.teamComponent.teamIndex; maker=owner.netId; first=a; second=b; axis=direction; ends=Run.FixedTimeStamp.now.t+Lifetime; Orient(); }
		/// <summary>
		/// When axis is within about 14 degrees of vertical (|dot| &gt; 0.97), forward is used as
		/// the up hint, because LookRotation has no stable roll when up is parallel to the look
		/// direction.
		/// </summary>
		void Orient() { Vector3 up=Mathf.Abs(Vector3.Dot(axis,Vector3.up))>.97f?Vector3.forward:Vector3.up; inverse=Quaternion.Inverse(Quaternion.LookRotation(axis,up)); }
		void Track() { if(!WeiPortal.Pairs.Contains(this)) WeiPortal.Pairs.Add(this); }
		public override void OnStartServer() { base.OnStartServer(); Track(); }
		/// <summary>
		/// On a pure client the maker's object may already exist. In that case Deliver runs at once
		/// to apply warps that arrived in the initial state.
		/// </summary>
		public override void OnStartClient() { base.OnStartClient(); Track(); Frame(first,new Color(.16f,.9f,.96f)); Frame(second,new Color(1f,.68f,.22f)); if(!NetworkServer.active&&ClientScene.FindLocalObject(maker)) Deliver(); }
		void OnDestroy() { WeiPortal.Pairs.Remove(this); }
		internal bool Allows(CharacterBody traveler) { return traveler.teamComponent.teamIndex==team&&Run.FixedTimeStamp.now.t<ends; }
		public override float GetNetworkSendInterval() { return 0; }
		/// <summary>
		/// Every send writes the whole warp list, not just new entries. The reader relies on the
		/// same field order.
		/// </summary>
		public override bool OnSerialize(NetworkWriter writer,bool initialState) { if(initialState) { writer.Write(maker); writer.Write((int)team); writer.Write(first); writer.Write(second); writer.Write(axis); writer.Write(ends); } writer.Write((uint)warps.Count); foreach(Warp warp in warps) { writer.Write(warp.id); writer.Write(warp.root); writer.Write(warp.opening); } return true; }
		/// <summary>
		/// The list is replaced, but delivered is kept, so Deliver applies only the entries past
		/// those it has already handled.
		/// </summary>
		public override void OnDeserialize(NetworkReader reader,bool initialState) { if(initialState) { maker=reader.ReadNetworkId(); team=(TeamIndex)reader.ReadInt32(); first=reader.ReadVector3(); second=reader.ReadVector3(); axis=reader.ReadVector3(); ends=reader.ReadSingle(); Orient(); } uint count=reader.ReadUInt32(); warps.Clear(); for(uint i=0;i<count;i++) warps.Add(new Warp { id=reader.ReadNetworkId(), root=reader.ReadVector3(), opening=reader.ReadBoolean() }); if(!initialState&&!NetworkServer.active) Deliver(); }
		/// <summary>
		/// If both openings are hit, the nearer one wins and a tie goes to first. For example,
		/// da=1.2 and db=0.8 give atFirst=false and distance=0.8.
		/// </summary>
		internal bool Crosses(Ray world,float max,out bool atFirst,out float distance) { bool a=Cross(first,world,max,out float da),b=Cross(second,world,max,out float db); atFirst=a&&(!b||da<=db); distance=atFirst?da:db; return a||b; }
		/// <summary>
		/// The rotation keeps length, so distance is still measured in world units. A ray that
		/// starts inside the slab never counts.
		/// </summary>
		bool Cross(Vector3 center,Ray world,float max,out float distance) { Ray local=new Ray(inverse*(world.origin-center),inverse*world.direction); distance=0; return !Aperture.Contains(local.origin)&&Aperture.IntersectRay(local,out distance)&&distance<=max; }
		bool Outside(Vector3 position) { return !Release.Contains(inverse*(position-first))&&!Release.Contains(inverse*(position-second)); }
		void FixedUpdate() { if(!NetworkServer.active) { Deliver(); return; } if(!owner||Run.FixedTimeStamp.now.t>=ends) { if(lastWarpFrame!=Time.frameCount) NetworkServer.Destroy(gameObject); return; } foreach(TeamComponent teamMember in TeamComponent.GetTeamMembers(team)) { CharacterBody body=teamMember.body; if(!body||!body.isPlayerControlled||!DownedRescue.IsUp(body)) continue;
				// A body seen for the first time is armed only if it is already outside both
				// release boxes.
				Vector3 position=body.corePosition; if(!visits.TryGetValue(body,out Visitor visit)) { visits.Add(body,new Visitor { previous=position,armed=Outside(position) }); continue; }
				// Steps shorter than 0.0001 or longer than 12 units are ignored. Dividing by
				// distance gives a unit direction, so max equals the step length.
				Vector3 movement=position-visit.previous; Vector3 previous=visit.previous; visit.previous=position; if(!visit.armed) { visit.armed=Outside(position); continue; } float distance=movement.magnitude; if(distance<.0001f||distance>12f||!Crosses(new Ray(previous,movement/distance),distance,out bool atFirst,out _)) continue;
				// root here is a translation. Take entry (0,0,0), exit (10,0,0), axis (0,0,1) and
				// position (.5,1,.1): the in-plane offset is (.5,1,0), so root is (10,0,-.1).
				Vector3 entry=atFirst?first:second; Vector3 root=(atFirst?second:first)+Vector3.ProjectOnPlane(position-entry,axis)-position; if(!WeiPortal.Blocked(body,root)) Move(body,body.transform.position+root,false); } }
		/// <summary>
		/// The body's record is reset to its new position and disarmed, so it cannot bounce
		/// straight back. Warps with opening set do not call SetDirtyBit. The bond fires at most
		/// once per pair.
		/// </summary>
		internal void Move(CharacterBody body,Vector3 root,bool opening) { visits[body]=new Visitor { previous=body.corePosition+root-body.transform.position,armed=false }; WeiVitals.ResetWalkSample(body); ShoulderCharge.BeforePortalWarp(body,root); if(body.hasEffectiveAuthority) TeleportHelper.TeleportGameObject(body.gameObject,root); else { lastWarpFrame=Time.frameCount; CharacterMotor motor=body.characterMotor; if(motor&&motor.Motor) motor.Motor.SetPosition(root,true); else body.transform.position=root; } WeiCombat.UpdateHeldPose(body); warps.Add(new Warp { id=body.netId,root=root,opening=opening }); if(!opening) { SetDirtyBit(1); if(!bondUsed&&body.GetComponent<CuiVitals>()) { bondUsed=true; WeiBonds.OnCuiThroughDoor(owner,body); } if(body.GetComponent<XiaoheiCombat>()&&Random.value<.25f) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken="WEIGE_SHOES" }); } }
		/// <summary>
		/// For an opening warp of the maker's own body, one utility stock is spent only while that
		/// skill is in WeiPortalCast.
		/// </summary>
		void Deliver() { while(delivered<warps.Count) { Warp warp=warps[delivered++]; GameObject bodyObject=ClientScene.FindLocalObject(warp.id); CharacterBody body=bodyObject?bodyObject.GetComponent<CharacterBody>():null; if(body&&body.hasEffectiveAuthority) { if(warp.opening&&warp.id==maker) { GenericSkill utility=body.skillLocator.utility; if(utility&&utility.activationState.stateType==typeof(WeiPortalCast)) utility.DeductStock(1); } TeleportHelper.TeleportGameObject(body.gameObject,warp.root); } } }
		/// <summary>
		/// The frame's rotation undoes inverse, so its local z runs along axis. The outline is an
		/// eight-point shape about 2.1 by 2.53, slightly larger than Aperture.
		/// </summary>
		void Frame(Vector3 center,Color color) { Transform frame=new GameObject("WeiDoorFrame").transform; frame.SetParent(transform,false); frame.SetPositionAndRotation(center,Quaternion.Inverse(inverse)); RadiantGeometry runes=frame.gameObject.AddComponent<RadiantGeometry>(); runes.Arc("PortalOuterRune",new Color(color.r,color.g,color.b,.6f),1.65f,.05f,20,140); runes.Arc("PortalReturnRune",new Color(color.r,color.g,color.b,.6f),1.65f,.05f,200,140); runes.Arc("PortalInnerRune",new Color(1,1,1,.45f),1.51f,.018f,45,90); frame.gameObject.AddComponent<PortalFramePulse>(); LineRenderer line=Stroke(frame,color,.065f); line.loop=true; line.positionCount=8; line.SetPositions(new[] { new Vector3(-.99f,-1.26f,0),new Vector3(.99f,-1.26f,0),new Vector3(1.05f,-1.2f,0),new Vector3(1.05f,1.14f,0),new Vector3(.92f,1.27f,0),new Vector3(-.92f,1.27f,0),new Vector3(-1.05f,1.14f,0),new Vector3(-1.05f,-1.2f,0) }); LineRenderer bar=Stroke(frame,color,.085f); bar.positionCount=2; bar.SetPositions(new[] { new Vector3(.77f,-.17f,0),new Vector3(.77f,.16f,0) }); }
		/// <summary>
		/// The material is created on first use and shared by every stroke.
		/// </summary>
		static LineRenderer Stroke(Transform parent,Color color,float width) { LineRenderer line=new GameObject("DoorLight").AddComponent<LineRenderer>(); line.transform.SetParent(parent,false); if(!frameMaterial) frameMaterial=CombatVisuals.Stroke("WeiPortalSoftFrame"); line.sharedMaterial=frameMaterial; line.useWorldSpace=false; line.startWidth=line.endWidth=width; line.startColor=line.endColor=color; line.numCornerVertices=4; line.numCapVertices=4; line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows=false; return line; }
	}
}
