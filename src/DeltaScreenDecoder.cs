/*
 * Keeps one canvas bitmap for a remote screen, paints each validated packet onto it and returns a
 * copy with the monitor index and sequence number. DecodeFrame routes on the leading type field.
 * Type 2 goes to DecodeRegion as one PNG rectangle, types 1 and 3 carry lists of small PNG tiles,
 * and type 4 is a grouped update. Every packet must carry the sequence after last. Non-key updates
 * need a canvas of the same size and monitor. Type-3 packets keep partialFrame set until one
 * carries flag value 2, and no image is returned before then.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop {
    internal sealed class DeltaScreenDecoder:IDisposable{
        static readonly byte[] PngSignature={137,80,78,71,13,10,26,10};
        const int IhdrLength=13,IhdrType=0x49484452;
        /// <summary>
        /// last starts at 0, so the first packet must carry sequence 1. monitor starts at -1, which
        /// matches no valid index.
        /// </summary>
        Bitmap canvas;int last;bool partialFrame;int monitor=-1;

        /// <summary>
        /// Passes no atomic frames and no grouping, so type-3 and grouped packets are rejected
        /// here.
        /// </summary>
        internal (Bitmap,int,int) Decode(byte[] packet,bool regions=false){
            return DecodeFrame(packet,regions,false,false);
        }

        internal (Bitmap,int,int) DecodeFrame(byte[] packet,bool regions,bool atomicFrames,bool grouped=false){
            // Needs a completed canvas to draw on. It passes last+1 and advances last by one.
            if(grouped&&atomicFrames&&regions&&packet.Length>=4&&Binary.ReadInt32LittleEndian(packet,0)==4){
                if(partialFrame||canvas==null)
                    throw new InvalidDataException("Base video assente.");
                GroupedVideo.Apply(packet,canvas,monitor,last+1);
                last++;
                return ((Bitmap)canvas.Clone(),monitor,last);
            }
            if(regions&&packet.Length>=44&&Binary.ReadInt32LittleEndian(packet,0)==2)
                return DecodeRegion(packet,atomicFrames);
            // 28 bytes are the seven 32-bit header fields. Tile packets may be 32768 bytes, or
            // 262144 when regions are allowed.
            if(packet.Length<28||packet.Length>(regions?262144:32768))
                throw new InvalidDataException("Dimensione video non valida.");
            int type=Binary.ReadInt32LittleEndian(packet,0);
            int sequence=Binary.ReadInt32LittleEndian(packet,4);
            int width=Binary.ReadInt32LittleEndian(packet,8);
            int height=Binary.ReadInt32LittleEndian(packet,12);
            int monitorIndex=Binary.ReadInt32LittleEndian(packet,16);
            int flags=Binary.ReadInt32LittleEndian(packet,20);
            int count=Binary.ReadInt32LittleEndian(packet,24);
            bool partial=type==3;
            int keyFrame=flags&1;
            // Type 1 allows flags 0 or 1. Type 3 needs atomic frames and allows flags up to 3,
            // which is the key bit plus the completing bit.
            bool validHeader=(type==1||partial&&atomicFrames)&&flags>=0&&flags<=(partial?3:1)&&sequence==last+1&&VideoGeometry.Valid(width,height,atomicFrames);
            if(!validHeader||monitorIndex<0||monitorIndex>31||keyFrame<0||keyFrame>1||count<1||count>(regions?4096:256))
                throw new InvalidDataException("Intestazione video non valida.");
            // While a partial frame is open, only type-3 packets may follow.
            if(partialFrame&&!partial)
                throw new InvalidDataException("Aggiornamento video incompleto.");
            if(keyFrame==0&&(canvas==null||canvas.Width!=width||canvas.Height!=height||monitor!=monitorIndex))
                throw new InvalidDataException("Base video assente.");
            // All tiles are decoded before the canvas is touched, so a bad tile leaves the canvas
            // and last unchanged. The finally block disposes every decoded tile.
            var tiles=new List<(Bitmap,int,int)>();
            try{
                int offset=28;
                for(int index=0;index<count;index++){
                    if(packet.Length-offset<20)
                        throw new InvalidDataException("Zona video incompleta.");
                    int x=Binary.ReadInt32LittleEndian(packet,offset);
                    int y=Binary.ReadInt32LittleEndian(packet,offset+4);
                    int tileWidth=Binary.ReadInt32LittleEndian(packet,offset+8);
                    int tileHeight=Binary.ReadInt32LittleEndian(packet,offset+12);
                    int length=Binary.ReadInt32LittleEndian(packet,offset+16);
                    offset+=20;
                    // Tiles are at most 64×64 and must fit inside the screen. For example, with
                    // width 1920, x 1900 and tileWidth 32 fail because 1932 > 1920. The minimum of
                    // 33 bytes is the 8-byte signature plus the header chunk's length, type, 13
                    // data bytes and CRC.
                    if(x<0||y<0||x>width||y>height||tileWidth<1||tileWidth>64||tileHeight<1||tileHeight>64||x+tileWidth>width||y+tileHeight>height||length<33||length>packet.Length-offset)
                        throw new InvalidDataException("Zona video non valida.");
                    for(int i=0;i<8;i++)
                        if(packet[offset+i]!=PngSignature[i])
                            throw new InvalidDataException("Immagine video non valida.");
                    // Checks the header chunk's big-endian fields before GDI+ parses anything:
                    // length 13 at +8, type at +12, width at +16, height at +20.
                    if(BigEndian(packet,offset+8)!=IhdrLength||BigEndian(packet,offset+12)!=IhdrType||BigEndian(packet,offset+16)!=tileWidth||BigEndian(packet,offset+20)!=tileHeight)
                        throw new InvalidDataException("Dimensioni PNG non valide.");
                    using(var stream=new MemoryStream(packet,offset,length))
                    using(var image=Image.FromStream(stream)){
                        if(image.Width!=tileWidth||image.Height!=tileHeight)
                            throw new InvalidDataException("Immagine video incoerente.");
                        tiles.Add(((Bitmap)image.Clone(),x,y));
                    }
                    offset+=length;
                }
                // Bytes left over after the last tile reject the packet.
                if(offset!=packet.Length)
                    throw new InvalidDataException("Dati video aggiuntivi non validi.");
                // A key frame replaces the canvas with a blank 24-bit one for the new size and
                // monitor.
                if(keyFrame==1){
                    canvas?.Dispose();
                    canvas=new Bitmap(width,height,PixelFormat.Format24bppRgb);
                    monitor=monitorIndex;
                }
                using(var graphics=Graphics.FromImage(canvas)){
                    // SourceCopy makes tile pixels replace the canvas pixels instead of blending
                    // by alpha.
                    graphics.CompositingMode=CompositingMode.SourceCopy;
                    foreach(var tile in tiles)
                        graphics.DrawImage(tile.Item1,new Rectangle(tile.Item2,tile.Item3,tile.Item1.Width,tile.Item1.Height),0,0,tile.Item1.Width,tile.Item1.Height,GraphicsUnit.Pixel);
                }
                last=sequence;
                // Example: type 3 with flags 1 starts a new canvas but returns null. A later type
                // 3 with flags 2 clears partialFrame and returns the finished image.
                partialFrame=partial&&(flags&2)==0;
                // The caller owns the returned clone, while the canvas stays private.
                return (partialFrame?null:(Bitmap)canvas.Clone(),monitor,sequence);
            }finally{
                foreach(var tile in tiles)
                    tile.Item1.Dispose();
            }
        }

        (Bitmap,int,int) DecodeRegion(byte[] packet,bool atomicFrames){
            // An open partial frame may only be interrupted by a rectangle whose key field is 1,
            // which rebuilds the whole canvas.
            if(partialFrame&&Binary.ReadInt32LittleEndian(packet,20)!=1)
                throw new InvalidDataException("Fotogramma video precedente incompleto.");
            // One rectangle may be up to 6291456 bytes, far more than a tile packet.
            if(packet.Length>6291456)
                throw new InvalidDataException("Immagine video troppo grande.");
            int sequence=Binary.ReadInt32LittleEndian(packet,4);
            int width=Binary.ReadInt32LittleEndian(packet,8);
            int height=Binary.ReadInt32LittleEndian(packet,12);
            int monitorIndex=Binary.ReadInt32LittleEndian(packet,16);
            int keyFrame=Binary.ReadInt32LittleEndian(packet,20);
            int left=Binary.ReadInt32LittleEndian(packet,24);
            int top=Binary.ReadInt32LittleEndian(packet,28);
            int regionWidth=Binary.ReadInt32LittleEndian(packet,32);
            int regionHeight=Binary.ReadInt32LittleEndian(packet,36);
            int length=Binary.ReadInt32LittleEndian(packet,40);
            // Testing regionWidth > width - left avoids overflowing left + regionWidth. The PNG
            // must fill exactly the bytes after the 44-byte header.
            if(sequence!=last+1||!VideoGeometry.Valid(width,height,atomicFrames)||monitorIndex<0||monitorIndex>31||keyFrame<0||keyFrame>1||left<0||top<0||left>width||top>height||regionWidth<=0||regionHeight<=0||regionWidth>width-left||regionHeight>height-top||length<33||length!=packet.Length-44)
                throw new InvalidDataException("Rettangolo video non valido.");
            // A key frame creates a blank canvas, so it must cover the whole screen.
            if(keyFrame==1&&(left!=0||top!=0||regionWidth!=width||regionHeight!=height))
                throw new InvalidDataException("Schermata iniziale incompleta.");
            if(keyFrame==0&&(canvas==null||canvas.Width!=width||canvas.Height!=height||monitor!=monitorIndex))
                throw new InvalidDataException("Base video assente.");
            for(int i=0;i<8;i++)
                if(packet[44+i]!=PngSignature[i])
                    throw new InvalidDataException("PNG non valido.");
            if(BigEndian(packet,52)!=IhdrLength||BigEndian(packet,56)!=IhdrType||BigEndian(packet,60)!=regionWidth||BigEndian(packet,64)!=regionHeight)
                throw new InvalidDataException("Dimensioni PNG non valide.");
            using(var stream=new MemoryStream(packet,44,length))
            using(var image=Image.FromStream(stream)){
                if(image.Width!=regionWidth||image.Height!=regionHeight)
                    throw new InvalidDataException("Dimensioni video incoerenti.");
                if(keyFrame==1){
                    canvas?.Dispose();
                    canvas=new Bitmap(width,height,PixelFormat.Format24bppRgb);
                    monitor=monitorIndex;
                }
                using(var graphics=Graphics.FromImage(canvas)){
                    graphics.CompositingMode=CompositingMode.SourceCopy;
                    graphics.DrawImage(image,new Rectangle(left,top,regionWidth,regionHeight),0,0,regionWidth,regionHeight,GraphicsUnit.Pixel);
                }
                // A rectangle always completes the frame.
                partialFrame=false;
                last=sequence;
                return ((Bitmap)canvas.Clone(),monitor,sequence);
            }
        }

        /// <summary>
        /// Builds an int from four bytes, most significant first. For example, bytes 0,0,0,13 give
        /// 13.
        /// </summary>
        static int BigEndian(byte[] data,int offset){return data[offset]<<24|data[offset+1]<<16|data[offset+2]<<8|data[offset+3];}

        /// <summary>
        /// Clones already returned stay with their callers and are not disposed here.
        /// </summary>
        public void Dispose(){
            canvas?.Dispose();
            canvas=null;
        }
    }
}
