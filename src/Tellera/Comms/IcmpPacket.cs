/*
 * Plain holder for ICMP header fields and payload bytes, with no behaviour of its own.
 */
using System;
 
namespace Tellera.Comms
{
	public class IcmpPacket
	{
	    public Byte Type						= 0;    
		public Byte SubCode						= 0;     
		public UInt16 CheckSum					= 0;     
		public UInt16 Identifier				= 0;   
		public UInt16 SequenceNumber			= 0;  
		public Byte[] Data;  
	}
}
