/*
 * Reads a whitespace-separated text matrix of floats that follows a header, one parsed row per
 * line, keeping file order. The header is scanned once for an NCOLS= value and for the line
 * containing FORMAT. Then the file is read again, and the remaining lines are parsed in parallel
 * into an ordered array.
 */
using System;
using System.IO;
using System.Linq;
namespace Radiance
{
    public static class DdsIllReader
    {
        public static float[][] Read( string illFileName )
        {
            if ( !File.Exists( illFileName ) ) return Array.Empty<float[]>();
            int headerLines = 0; int nCols = -1;
            // The FORMAT line and the single line after it are both counted as header, which is
            // why 2 is added. If no line contains FORMAT, every line is counted as header and the
            // result is empty. If NCOLS is absent or unparsable, nCols is left at -1 or 0, and
            // rows are sized by their own field count.
            foreach ( string l in File.ReadLines( illFileName ) ) { if ( l.StartsWith( "NCOLS=" ) ) int.TryParse( l.AsSpan( 6 ), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out nCols ); if ( l.Contains( "FORMAT" ) ) { headerLines += 2; break; } headerLines++; }
            var rows = File.ReadLines( illFileName ).Skip( headerLines ).AsParallel().AsOrdered().Select( line => ParseRow( line.Trim().AsSpan(), nCols ) );
            return rows.ToArray();
        }
        private static float[] ParseRow( ReadOnlySpan<char> span, int nCols )
        {
            if ( span.IsEmpty ) return Array.Empty<float>();
            // With a known column count, each row is exactly nCols long: tokens beyond nCols are
            // ignored and missing ones stay 0.
            if ( nCols > 0 ) { var r = new float[nCols]; int c=0, s=0; for(int i=0;i<span.Length;i++){ if(span[i]==' '||span[i]=='\t'){ if(i>s&&c<nCols) r[c++]=float.Parse(span.Slice(s,i-s), System.Globalization.CultureInfo.InvariantCulture); s=i+1; } } if(s<span.Length && c<nCols) r[c]=float.Parse(span.Slice(s), System.Globalization.CultureInfo.InvariantCulture); return r; }
            // First pass counts tokens so the array can be sized exactly. Runs of spaces or tabs
            // count as one separator, so "1.5  2\t3" gives 3 fields.
            int f=0,l=0; for(int i=0;i<span.Length;i++){ if(span[i]==' '||span[i]=='\t'){ if(i>l) f++; l=i+1; } } if(l<span.Length) f++;
            if(f==0) return Array.Empty<float>(); var ff=new float[f]; int idx=0,ss=0;
            for(int i=0;i<span.Length;i++){ if(span[i]==' '||span[i]=='\t'){ if(i>ss) ff[idx++]=float.Parse(span.Slice(ss,i-ss), System.Globalization.CultureInfo.InvariantCulture); ss=i+1; } }
            if(ss<span.Length) ff[idx]=float.Parse(span.Slice(ss), System.Globalization.CultureInfo.InvariantCulture); return ff;
        }
    }
}
