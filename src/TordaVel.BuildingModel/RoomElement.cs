/*
 * Holds a room's 3D geometry and the room record built on it. Area, perimeter and volume are read
 * live from the footprint and height. Wall area and boundary segments are stored as supplied and
 * are replaced together through Update.
 */
using System;
using System.Collections.Generic;
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class RoomGeometry : IGeometry
{
    public RoomGeometry(Polygon footprint,double heightMeters,Polygon centerlineFootprint=null,double baseElevationMeters=0)
    { Footprint=footprint ?? throw new ArgumentNullException(nameof(footprint));CenterlineFootprint=centerlineFootprint ?? footprint;
      if(!double.IsFinite(heightMeters)||heightMeters<=0)throw new ArgumentOutOfRangeException(nameof(heightMeters));
      if(!double.IsFinite(baseElevationMeters))throw new ArgumentOutOfRangeException(nameof(baseElevationMeters));HeightMeters=heightMeters;BaseElevationMeters=baseElevationMeters;
      // The bounds cover the footprint's bounding box in plan and rise from the base elevation by
      // the height; for example, base 3 and height 2.7 give z from 3 to 5.7. The centerline
      // footprint plays no part.
      Bounds=new Bounds3D(new Point3D(footprint.BoundingBox.Minimum.X,footprint.BoundingBox.Minimum.Y,baseElevationMeters),new Point3D(footprint.BoundingBox.Maximum.X,footprint.BoundingBox.Maximum.Y,baseElevationMeters+heightMeters));}
    public Polygon Footprint{get;}
    public Polygon CenterlineFootprint{get;}
    public double HeightMeters{get;}
    public double BaseElevationMeters{get;}
    public Bounds3D Bounds{get;}
}
public sealed record RoomBoundarySegment(Guid WallId,Point2D Start,Point2D End){public double Length=>Start.DistanceTo(End);}
public sealed class Room
{
    private IReadOnlyList<RoomBoundarySegment> boundaries;
    public string Name{get;private set;}=string.Empty;public string Number{get;private set;}=string.Empty;
    internal Room(Guid id,string name,string number,RoomGeometry geometry,IReadOnlyList<RoomBoundarySegment> boundaries,double wallArea,BuildingLevel level=null)
    {
        // Rename and SetNumber run here, so the name and number are never blank after
        // construction. Level details are copied once; a null level gives "Unassigned" and no
        // level id or number.
        if(id==Guid.Empty)throw new ArgumentException("A room identifier is required.",nameof(id));Id=id;Rename(name);SetNumber(number);Geometry=geometry ?? throw new ArgumentNullException(nameof(geometry));this.boundaries=boundaries ?? throw new ArgumentNullException(nameof(boundaries));WallArea=wallArea;LevelId=level?.Id;LevelName=level?.Name ?? "Unassigned";LevelNumber=level?.LevelNumber;
    }
    public Guid Id{get;}
    public Guid? LevelId{get;}
    public string LevelName{get;}
    public int? LevelNumber{get;}
    public RoomGeometry Geometry{get;private set;}
    public IReadOnlyList<RoomBoundarySegment> Boundaries=>boundaries;
    public double Area=>Geometry.Footprint.Area;
    public double Perimeter=>Geometry.Footprint.Perimeter;
    public double WallArea{get;private set;}
    public double FloorArea=>Area;
    public double CeilingArea=>Area;
    /// <summary>
    /// Uses the room footprint, not the centerline one: 20 m² at 2.5 m high gives 50 m³.
    /// </summary>
    public double Volume=>Area*Geometry.HeightMeters;
    public void Rename(string name){ArgumentException.ThrowIfNullOrWhiteSpace(name,nameof(name));Name=name.Trim();}
    public void SetNumber(string number){ArgumentException.ThrowIfNullOrWhiteSpace(number,nameof(number));Number=number.Trim();}
    internal void Update(RoomGeometry geometry,IReadOnlyList<RoomBoundarySegment> roomBoundaries,double wallArea){Geometry=geometry ?? throw new ArgumentNullException(nameof(geometry));boundaries=roomBoundaries ?? throw new ArgumentNullException(nameof(roomBoundaries));WallArea=wallArea;}
}
