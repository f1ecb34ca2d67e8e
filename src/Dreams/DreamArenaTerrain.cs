/*
 * Builds a height-field mesh for a fixed 120 by 120 arena with 2-unit spacing and answers height
 * and slope queries on it. Build sums octaves of seeded value noise per vertex, flattens it near
 * platform markers and along a central strip, and writes two triangles per cell; Height
 * interpolates on that same split, and Validate rejects vertices out of range and triangles that
 * face down or are too steep.
 */
using System;
using System.IO;

namespace ElbeTec.Dreams
{
    internal sealed class DreamArenaTerrain
    {
        internal readonly DreamPoint[] vertices;
        internal readonly int[] triangles;
        internal readonly int columns, rows;
        private readonly float cell,halfWidth,halfLength;

        private DreamArenaTerrain(DreamArenaLayout arena)
        {
            cell=arena.cell; halfWidth=arena.width/2; halfLength=arena.length/2;
            // For the accepted size this gives 61 by 61 vertices and 60*60*6 = 21600 triangle
            // indices.
            columns=(int)(arena.width/cell)+1; rows=(int)(arena.length/cell)+1;
            vertices=new DreamPoint[columns*rows];
            triangles=new int[(columns-1)*(rows-1)*6];
        }

        internal static DreamArenaTerrain Build(DreamFloorLayout layout)
        {
            var arena=layout.arena;
            if(arena==null || arena.width!=120 || arena.length!=120 || arena.cell!=2 || arena.markers==null || arena.markers.Count>8) throw new InvalidDataException("Unsupported arena terrain size.");
            var terrain=new DreamArenaTerrain(arena);
            for(int row=0;row<terrain.rows;row++) for(int column=0;column<terrain.columns;column++)
            {
                float x=column*arena.cell-arena.width/2,z=row*arena.cell-arena.length/2,height=0,amplitude=arena.amplitude,wavelength=arena.wavelength;
                // Each octave gets its own seed, 40% of the previous amplitude and half the
                // wavelength.
                for(int octave=0;octave<arena.octaves;octave++) { height+=Noise(layout.seed^(layout.floor*7919+octave*104729),x/wavelength,z/wavelength)*amplitude; amplitude*=.4f; wavelength*=.5f; }
                float safe=1;
                foreach(var marker in arena.markers)
                {
                    if(marker==null) throw new InvalidDataException("Missing terrain platform.");
                    // 0 inside the marker radius, rising to 1 at radius plus blend; the product
                    // over markers flattens a point near any platform.
                    float edge=Clamp((DreamArenaPlanner.Distance(marker.position,DreamFloorPlanner.P(x,0,z))-marker.radius)/marker.blend);
                    safe*=edge*edge*(3-2*edge);
                }
                // Keeps the strip |x| ≤ 4 flat and leaves full relief from |x| ≥ 11.
                float corridor=Clamp((Math.Abs(x)-4)/7);
                corridor=corridor*corridor*(3-2*corridor);
                height*=safe*corridor;
                terrain.vertices[row*terrain.columns+column]=DreamFloorPlanner.P(x,height,z);
                if(column!=terrain.columns-1 && row!=terrain.rows-1)
                {
                    int t=(row*(terrain.columns-1)+column)*6,i=row*terrain.columns+column;
                    // Splits the cell along the diagonal from i+1 to i+columns; both triangles
                    // wind so that on flat ground their normals point up (+y), which Validate
                    // requires.
                    terrain.triangles[t]=i; terrain.triangles[t+1]=i+terrain.columns; terrain.triangles[t+2]=i+1;
                    terrain.triangles[t+3]=i+1; terrain.triangles[t+4]=i+terrain.columns; terrain.triangles[t+5]=i+terrain.columns+1;
                }
            }
            return terrain;
        }

        private static float Clamp(float value) { return Math.Max(0,Math.Min(1,value)); }
        private static float Hash(int seed,int x,int z)
        {
            int value=seed^x*unchecked((int)0x9e3779b9)^z*unchecked((int)0x85ebca6b);
            value=(value^(int)((uint)value>>16))*unchecked((int)0x7feb352d);
            value=(value^(int)((uint)value>>15))*unchecked((int)0x846ca68b);
            value^=(int)((uint)value>>16);
            // The low 24 bits map onto the range -1 to 1.
            return ((float)((uint)value&0xffffff)/8388607.5f)-1;
        }
        internal static float Noise(int seed,float x,float z)
        {
            int ix=(int)Math.Floor(x),iz=(int)Math.Floor(z);
            float fx=x-ix,fz=z-iz;
            fx=fx*fx*(3-2*fx); fz=fz*fz*(3-2*fz);
            float a=Hash(seed,ix,iz),b=Hash(seed,ix+1,iz),c=Hash(seed,ix,iz+1),d=Hash(seed,ix+1,iz+1);
            // Blends the four corner hashes bilinearly with smoothstep weights, so the output
            // stays within -1 to 1.
            return (a+(b-a)*fx)*(1-fz)+(c+(d-c)*fx)*fz;
        }
        internal float Height(float x,float z)
        {
            // Clamping just below the last index keeps ix+1 and iz+1 inside the grid for points on
            // or past the edge.
            float column=Math.Max(0,Math.Min(columns-1.00001f,(x+halfWidth)/cell));
            float row=Math.Max(0,Math.Min(rows-1.00001f,(z+halfLength)/cell));
            int ix=(int)column,iz=(int)row; float fx=column-ix,fz=row-iz;
            float a=vertices[iz*columns+ix].y,b=vertices[iz*columns+ix+1].y,c=vertices[(iz+1)*columns+ix].y,d=vertices[(iz+1)*columns+ix+1].y;
            // Chooses the triangle Build made for this cell: fx+fz ≤ 1 is the one holding corner
            // a.
            return fx+fz<=1 ? a+(b-a)*fx+(c-a)*fz : d+(c-d)*(1-fx)+(b-d)*(1-fz);
        }
        internal float Gradient(float x,float z)
        {
            float across=Height(x+.5f,z)-Height(x-.5f,z);
            float along=Height(x,z+.5f)-Height(x,z-.5f);
            // Length of the height change over one unit in each direction, by central differences.
            return (float)Math.Sqrt(across*across+along*along);
        }
        internal void Validate(float maxGradient)
        {
            for(int i=0;i<vertices.Length;i++) if(!vertices[i].Finite || Math.Abs(vertices[i].y)>4) throw new InvalidDataException("Invalid arena terrain vertex.");
            for(int i=0;i<triangles.Length;i+=3)
            {
                var a=vertices[triangles[i]]; var b=vertices[triangles[i+1]]; var c=vertices[triangles[i+2]];
                float ax=b.x-a.x,ay=b.y-a.y,az=b.z-a.z,bx=c.x-a.x,by=c.y-a.y,bz=c.z-a.z;
                float normalX=ay*bz-az*by,normalY=az*bx-ax*bz,normalZ=ax*by-ay*bx;
                // The ratio of the normal's horizontal to vertical length is the slope's tangent;
                // normalY ≤ 0 means a reversed or vertical triangle.
                if(normalY<=0 || Math.Sqrt(normalX*normalX+normalZ*normalZ)/normalY>maxGradient) throw new InvalidDataException("Steep or reversed arena triangle.");
            }
        }
    }
}
