/*
 * Implements ChaCha20-Poly1305 authenticated encryption over caller-supplied spans with a 32-byte
 * key, 12-byte nonce and 16-byte tag. Encrypt XORs the plaintext with a ChaCha20 keystream
 * starting at block counter 1, then tags the ciphertext. Decrypt rebuilds the tag first and
 * decrypts only if it matches. The tag key is the first 32 bytes of keystream block 0, fed to a
 * Poly1305 that keeps its accumulator in five 26-bit limbs. Scratch buffers are zeroed in finally
 * blocks.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace Nortavia.Core;
internal static class OriginalChaChaPoly1305
{
 private const ulong Mask26=0x3ffffff;
 private static uint Word(ReadOnlySpan<byte> b,int offset)=>BinaryPrimitives.ReadUInt32LittleEndian(b[offset..]);
 /// <summary>
 /// Each step adds, XORs and rotates by 16, 12, 8 and 7 bits.
 /// </summary>
 private static void Quarter(Span<uint> x,int a,int b,int c,int d)
 {
  x[a]+=x[b];x[d]=BitOperations.RotateLeft(x[d]^x[a],16);
  x[c]+=x[d];x[b]=BitOperations.RotateLeft(x[b]^x[c],12);
  x[a]+=x[b];x[d]=BitOperations.RotateLeft(x[d]^x[a],8);
  x[c]+=x[d];x[b]=BitOperations.RotateLeft(x[b]^x[c],7);
 }
 private static void Block(ReadOnlySpan<byte> key,ReadOnlySpan<byte> nonce,uint counter,Span<byte> output)
 {
  Span<uint> s=stackalloc uint[16],w=stackalloc uint[16];
  try
  {
   // Words 0–3 hold the fixed ChaCha20 constants, word 12 the counter and words 13–15 the nonce.
   s[0]=0x61707865;s[1]=0x3320646e;s[2]=0x79622d32;s[3]=0x6b206574;
   for(int i=0;i<8;i++)s[4+i]=Word(key,4*i);s[12]=counter;
   for(int i=0;i<3;i++)s[13+i]=Word(nonce,4*i);s.CopyTo(w);
   // Ten passes of one column round and one diagonal round give the 20 rounds.
   for(int r=0;r<10;r++)
   {
    Quarter(w,0,4,8,12);Quarter(w,1,5,9,13);Quarter(w,2,6,10,14);Quarter(w,3,7,11,15);
    Quarter(w,0,5,10,15);Quarter(w,1,6,11,12);Quarter(w,2,7,8,13);Quarter(w,3,4,9,14);
   }
   // The initial state is added back word by word before serialising little-endian.
   for(int i=0;i<16;i++)BinaryPrimitives.WriteUInt32LittleEndian(output[(4*i)..],w[i]+s[i]);
  }finally
  {
   CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(s));CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(w));
  }
 }
 private static void Transform(ReadOnlySpan<byte> key,ReadOnlySpan<byte> nonce,ReadOnlySpan<byte> input,Span<byte> output)
 {
  Span<byte> stream=stackalloc byte[64];uint counter=1;
  // Block 0 is kept for the Poly1305 key, so the stream starts at 1; a counter that wraps back to
  // 0 throws. A final partial block, e.g. 70 bytes, uses only 6 bytes of the second keystream
  // block.
  try{for(int o=0;o<input.Length;o+=64){if(counter==0)throw new CryptographicException("CHACHA_COUNTER");Block(key,nonce,counter++,stream);for(int j=0;j<Math.Min(64,input.Length-o);j++)output[o+j]=(byte)(input[o+j]^stream[j]);}}finally{CryptographicOperations.ZeroMemory(stream);}
 }
 private static void Poly1305(ReadOnlySpan<byte> key,ReadOnlySpan<byte> input,Span<byte> tag)
 {
  // Clamps r with the masks while splitting it into 26-bit limbs; the s values are r×5 because
  // 2^130 folds back as 5 modulo 2^130−5.
  ulong r0=Word(key,0)&Mask26,r1=(Word(key,3)>>2)&0x03ffff03,r2=(Word(key,6)>>4)&0x03ffc0ff,r3=(Word(key,9)>>6)&0x03f03fff,r4=(Word(key,12)>>8)&0x000fffff;
  ulong s1=r1*5,s2=r2*5,s3=r3*5,s4=r4*5,h0=0,h1=0,h2=0,h3=0,h4=0;
  // Authenticate always pads to a multiple of 16, so this holds for its calls.
  if(input.Length%16!=0)throw new CryptographicException("POLY1305_BLOCK");
  for(int o=0;o<input.Length;o+=16)
  {
   ReadOnlySpan<byte> m=input.Slice(o,16);
   // The 0x1000000 in the top limb adds the 2^128 bit that every full block carries.
   h0+=Word(m,0)&Mask26;h1+=(Word(m,3)>>2)&Mask26;h2+=(Word(m,6)>>4)&Mask26;h3+=(Word(m,9)>>6)&Mask26;h4+=(Word(m,12)>>8)|0x1000000;
   ulong d0=h0*r0+h1*s4+h2*s3+h3*s2+h4*s1,d1=h0*r1+h1*r0+h2*s4+h3*s3+h4*s2;
   ulong d2=h0*r2+h1*r1+h2*r0+h3*s4+h4*s3,d3=h0*r3+h1*r2+h2*r1+h3*r0+h4*s4,d4=h0*r4+h1*r3+h2*r2+h3*r1+h4*r0;
   ulong c=d0>>26;h0=d0&Mask26;d1+=c;c=d1>>26;h1=d1&Mask26;d2+=c;c=d2>>26;h2=d2&Mask26;d3+=c;c=d3>>26;h3=d3&Mask26;d4+=c;c=d4>>26;h4=d4&Mask26;h0+=c*5;c=h0>>26;h0&=Mask26;h1+=c;
  }
  ulong c0=h1>>26;h1&=Mask26;h2+=c0;c0=h2>>26;h2&=Mask26;h3+=c0;c0=h3>>26;h3&=Mask26;h4+=c0;c0=h4>>26;h4&=Mask26;h0+=c0*5;c0=h0>>26;h0&=Mask26;h1+=c0;
  // g is h+5−2^130; if g4 underflows, its top bit makes sel zero and h is kept, otherwise g is
  // chosen without branching.
  ulong g0=h0+5;c0=g0>>26;g0&=Mask26;ulong g1=h1+c0;c0=g1>>26;g1&=Mask26;ulong g2=h2+c0;c0=g2>>26;g2&=Mask26;ulong g3=h3+c0;c0=g3>>26;g3&=Mask26;ulong g4=h4+c0-(1UL<<26);ulong sel=(g4>>63)-1UL;ulong keep=~sel;h0=(h0&keep)|(g0&sel);h1=(h1&keep)|(g1&sel);h2=(h2&keep)|(g2&sel);h3=(h3&keep)|(g3&sel);h4=(h4&keep)|(g4&sel);
  // Packs the limbs into four 32-bit words and adds the key's second half modulo 2^128, carrying
  // through the top bits.
  ulong t0=((h0|(h1<<26))&0xffffffff)+Word(key,16),t1=((h1>>6|h2<<20)&0xffffffff)+Word(key,20)+(t0>>32),t2=((h2>>12|h3<<14)&0xffffffff)+Word(key,24)+(t1>>32),t3=((h3>>18|h4<<8)&0xffffffff)+Word(key,28)+(t2>>32);
  BinaryPrimitives.WriteUInt32LittleEndian(tag,(uint)t0);BinaryPrimitives.WriteUInt32LittleEndian(tag[4..],(uint)t1);BinaryPrimitives.WriteUInt32LittleEndian(tag[8..],(uint)t2);BinaryPrimitives.WriteUInt32LittleEndian(tag[12..],(uint)t3);
 }
 private static void Authenticate(ReadOnlySpan<byte> key,ReadOnlySpan<byte> nonce,ReadOnlySpan<byte> ciphertext,ReadOnlySpan<byte> aad,Span<byte> tag)
 {
  // 20 bytes of AAD pad to 32; empty input pads to 0.
  int pa=checked((aad.Length+15)/16*16),pc=checked((ciphertext.Length+15)/16*16);
  var buf=new byte[checked(pa+pc+16)];Span<byte> block=stackalloc byte[64];
  try
  {
   // Poly1305 input is padded AAD, padded ciphertext, then both lengths as 64-bit little-endian.
   aad.CopyTo(buf);ciphertext.CopyTo(buf.AsSpan(pa));BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pa+pc),(ulong)aad.Length);BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pa+pc+8),(ulong)ciphertext.Length);Block(key,nonce,0,block);Poly1305(block[..32],buf,tag);
  }finally{CryptographicOperations.ZeroMemory(block);CryptographicOperations.ZeroMemory(buf);}
 }
 private static void Validate(ReadOnlySpan<byte> key,ReadOnlySpan<byte> nonce,int input,int output,int tag)
 {if(key.Length!=32||nonce.Length!=12||input!=output||tag!=16)throw new CryptographicException("CHACHA_PARAMETERS");}
 public static void Encrypt(ReadOnlySpan<byte> key,ReadOnlySpan<byte> nonce,ReadOnlySpan<byte> plain,Span<byte> ciphertext,Span<byte> tag,ReadOnlySpan<byte> aad)
 {Validate(key,nonce,plain.Length,ciphertext.Length,tag.Length);Transform(key,nonce,plain,ciphertext);Authenticate(key,nonce,ciphertext,aad,tag);}
 public static void Decrypt(ReadOnlySpan<byte> key,ReadOnlySpan<byte> nonce,ReadOnlySpan<byte> ciphertext,ReadOnlySpan<byte> tag,Span<byte> plain,ReadOnlySpan<byte> aad)
 {
  Validate(key,nonce,ciphertext.Length,plain.Length,tag.Length);Span<byte> expected=stackalloc byte[16];
  // The tag is checked before any decryption, so plain is never written when authentication fails.
  try{Authenticate(key,nonce,ciphertext,aad,expected);if(!CryptographicOperations.FixedTimeEquals(tag,expected))throw new CryptographicException("CHACHA_AUTHENTICATION");Transform(key,nonce,ciphertext,plain);}finally{CryptographicOperations.ZeroMemory(expected);}
 }
}
