/*
 * Parses a seekable RIFF/WAVE stream to find its integer PCM format and where its audio payload
 * sits, returning these as an AudioInfo. The probe walks chunks from the start up to the RIFF
 * boundary, checking each chunk's size, reading the format chunk and noting the data chunk's
 * offset and length without reading samples.
 */
using System;
using System.IO;
namespace LandeNo.Player.Core;

public sealed record AudioInfo(string Format,int SampleRate,int? BitDepth,int Channels,long DataOffset,long DataLength){public string TechnicalSummary=>$"{Format} · {SampleRate/1000d:0.###} kHz · {(BitDepth is int b?$"{b}-bit":"Unknown")}";}
public static class PcmWaveProbe{public static AudioInfo Read(Stream stream){if(!stream.CanRead||!stream.CanSeek)throw new ArgumentException("A readable seekable source is required.");stream.Position=0;using var reader=new BinaryReader(stream,System.Text.Encoding.ASCII,true);string Tag()=>System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
// The RIFF size excludes the 8-byte tag and size field, so end is 8 plus the declared size; a
// declared 36 gives an end of 44.
if(stream.Length<12||Tag()!="RIFF")throw new InvalidDataException("Not RIFF/WAVE.");long end=8+reader.ReadUInt32();if(Tag()!="WAVE"||end>stream.Length||end<12)throw new InvalidDataException("Invalid RIFF boundary.");
int sampleRate=0,bits=0,channels=0,block=0;long dataOffset=-1,dataLength=0;bool haveFmt=false;
while(stream.Position<end){if(end-stream.Position<8)throw new InvalidDataException("Truncated chunk header.");string id=Tag();long size=reader.ReadUInt32();long payload=stream.Position;long next=payload+size+(size&1);if(next>end)throw new InvalidDataException("Truncated chunk.");
if(id=="fmt "){if(haveFmt||size<16)throw new InvalidDataException("Invalid format chunk.");if(reader.ReadUInt16()!=1)throw new NotSupportedException("Foundation supports integer PCM WAV only.");
// Block alignment must match the channels and depth, so 16-bit stereo needs a block of 4 and, at
// 44100 Hz, a byte rate of 176400.
channels=reader.ReadUInt16();uint rate=reader.ReadUInt32();uint byteRate=reader.ReadUInt32();block=reader.ReadUInt16();bits=reader.ReadUInt16();if(channels is< 1 or>2||rate<8000||rate>192000||bits is not(16 or 24))throw new NotSupportedException("Unsupported PCM parameters.");sampleRate=checked((int)rate);if(block!=channels*bits/8||byteRate!=sampleRate*block)throw new InvalidDataException("Inconsistent PCM header.");haveFmt=true;}
else if(id=="data"){if(dataOffset>=0)throw new InvalidDataException("Multiple data chunks unsupported.");dataOffset=payload;dataLength=size;}
stream.Position=next;}
// A data length that is not a whole multiple of the block would end mid-frame.
if(!haveFmt||dataOffset<0||dataLength==0||dataLength%block!=0)throw new InvalidDataException("Missing or invalid PCM payload.");return new("WAV PCM",sampleRate,bits,channels,dataOffset,dataLength);}}
