/*
 * Fits end caps onto room ports of a dream floor layout. Matches requires the same theme and the
 * same port type, width and height. Placement resolves a cap and computes its turn and position so
 * that its port point lands on the room's port. Choose walks the layout's saved caps in order,
 * filters catalog caps that match, allow their turn, stay in the region and don't overlap occupied
 * boxes, then picks one by weight. It records each chosen box so later caps avoid it.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Runtime.Serialization;namespace ElbeTec.Dreams{internal static class DreamEndCaps{internal static DreamRoomDefinition[] Catalog=>DreamCatalogData.Current.EndCaps;
 internal static bool Matches(DreamRoomDefinition cap,DreamRoomDefinition room,int port)
 {var p=cap.ports[0];var q=room.ports[port];return cap.theme==room.theme&&p.type==q.type&&p.width==q.width&&p.height==q.height;}
 internal static DreamPlacement Placement(DreamPlacement room,int port,int catalog=DreamFloorPlanner.CatalogVersion,string template=null)
 {var placed=DreamFloorPlanner.Definition(room.room);var caps=DreamCatalogData.ForVersion(catalog).EndCaps;var cap=template==null?caps.Single(d=>Matches(d,placed,port)&&(d.size.x==0||d.size.z==0)):caps.SingleOrDefault(d=>d.id==template&&Matches(d,placed,port));
  if(cap==null)throw new InvalidDataException("Unavailable/incompatible endcap: "+template);
  int turn=Turn(room,placed,port,cap);if(!cap.Allows(turn))throw new InvalidDataException("Unsupported endcap rotation: "+cap.id);
  // The room's port point minus the rotated cap port point makes the two points coincide.
  return new DreamPlacement{room=cap.id,turn=turn,position=DreamFloorPlanner.Sub(DreamFloorPlanner.Port(room,port),DreamFloorPlanner.Rotate(cap.ports[0].point,turn))};}
 // The cap's turn: the room port turned outward, flipped by 2, less the cap port's direction, kept
 // in 0–3. For example, room turn 1, outward 2, cap outward 0 gives (3+2+4)%4 = 1.
 private static int Turn(DreamPlacement room,DreamRoomDefinition placed,int port,DreamRoomDefinition cap)=>((room.turn+placed.ports[port].outward)%4+2-cap.ports[0].outward+4)%4;
 internal static bool Choose(DreamFloorLayout layout,DreamRandom random)
 {var occupied=layout.rooms.Select(DreamFloorPlanner.Box).ToList();
  foreach(var saved in layout.caps)
  {var room=layout.rooms[saved.room];var definition=DreamFloorPlanner.Definition(room.room);
   // Overlap is tested with a 0.05 tolerance.
   var choices=Catalog.Where(d=>Matches(d,definition,saved.port)).Where(d=>d.Allows(Turn(room,definition,saved.port,d))).Where(d=>{var b=DreamFloorPlanner.Box(Placement(room,saved.port,layout.catalog,d.id));return DreamFloorPlanner.InRegion(b)&&!occupied.Any(other=>other.Intersects(b,0.05f));}).ToArray();
   if(choices.Length==0)return false;
   // Weighted pick: for weights 3 and 1, a ticket of 3.2 becomes 0.2, then -0.8, selecting the
   // second cap. A false return leaves earlier caps' templates already set.
   double ticket=random.Next(1000000)/1000000.0*choices.Sum(d=>d.weight);var selected=choices[0];foreach(var d in choices){ticket-=d.weight;if(ticket<0){selected=d;break;}}saved.template=selected.id;occupied.Add(DreamFloorPlanner.Box(Placement(room,saved.port,layout.catalog,saved.template)));}
  return true;}}
[DataContract]internal sealed class DreamEnemy
{[DataMember]public string id,marker,prefab;[DataMember]public int room;[DataMember]public DreamPoint position;[DataMember]public float yaw;[DataMember]public bool dead;[DataMember(EmitDefaultValue=false)]public int wave;[DataMember(EmitDefaultValue=false)]public bool spawned;}
/// <summary>
/// weight, firstFloor and lastFloor must all be present when deserialising.
/// </summary>
[DataContract]internal sealed class DreamEnemyEntry
{[DataMember(IsRequired=true)]public string id,prefab;[DataMember(IsRequired=true)]public int weight,firstFloor,lastFloor;}}
