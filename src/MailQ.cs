/*
 * Runs POP3 sessions over a TCP socket on port 110 and passes the results to the owning Form1
 * through its OnQueryNOEResults and OnQueryEResults callbacks. Each public entry point stores the
 * server, user name and password in fields and then calls a private worker on the same thread. The
 * worker opens a new socket, reads the greeting, sends USER and PASS, and checks that each reply
 * starts with "+OK" before going on. QueryE reads the message count from STAT, then uses LIST and
 * TOP on each message to fill four hashtables keyed by zero-based index, which
 * QuerySelectedItemInfo reads later. DeleteEM sends DELE for each listed number and, if all
 * succeed, runs QueryEMails again to refresh the list.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
//--------------------------------------
namespace PPCMCheck
{
	/// <summary>
	/// Talks to a POP3 server and reports the results to the main window.
	/// </summary>
	public class MailQ
	{
		//STATUS INDICATOR 
		private const string POS_STAT_IND="+OK";

		//POP3 COMMANDS
		private const string termn="\r\n";
		private const string eoline="\r\0xa";
		private const string eomsg="\r\0xa\0x46\r\0xa";
		private const string apopcomm="APOP ";
		private const string usercomm="USER ";
		private const string passcomm="PASS ";
		private const string statcomm="STAT";
		private const string topcomm="TOP ";
		private const string retrcomm="RETR ";
		private const string delecomm="DELE ";
		private const string listcomm="LIST ";
		private const string quitcomm="QUIT";
		private const string rsetcomm="RSET";

		//--------------------------------------
		//RESPONSE CONTENT 
		private const string indate="Date: ";
		private const string infrom="From: ";	
		private const string insubject="Subject: ";	

		/// <summary>
		/// Every worker nulls this field and replaces it with a new socket, and KillNow closes
		/// whatever session it holds at that moment.
		/// </summary>
		public System.Net.Sockets.Socket socket;

		//----------------
		//
		//Message queue
		//
		//----------------
		private Hashtable m_htFrom;
		/// <summary>
		/// These tables use the zero-based loop index as the key, while the POP3 message number
		/// sent to the server is that index plus one.
		/// </summary>
		private Hashtable m_htSubject;
		private Hashtable m_htDateTime;		
		private Hashtable m_htMsgSize;
		private IList m_deleteList;
		private Thread m_QueryNOE;
		private Thread m_QueryE;
		private Thread m_QueryMT;
		private Thread m_DeleteEM;
		/// <summary>
		/// This form is cast to Form1 each time results are reported or download limits are read,
		/// so it must be a Form1 or the cast throws.
		/// </summary>
		private Form m_poppa;

		private string m_server;
		private string m_uname;
		private string m_pword;
		/// <summary>
		/// Holds the one-based POP3 number, already converted from the caller's zero-based index.
		/// </summary>
		private int m_msgNum;

		private System.Windows.Forms.TreeView MSListBox;

		//--------------------------------------
		public MailQ(Form poppa)
		{
			// m_deleteList is not created here; DeleteMsgs assigns it before DeleteEM reads it.
			m_poppa=poppa;
			m_htFrom=new Hashtable();
			m_htSubject=new Hashtable();
			m_htDateTime=new Hashtable();
			m_htMsgSize=new Hashtable();

		}

		//--------------------------------------
		public void KillNow()
		{
			// The close and reset sit inside the try so that a null or already closed socket does
			// not raise an exception to the caller.
			try
			{
				socket.Close();
				socket=null;
			}
			catch{}
		}

		/// <summary>
		/// Copies src from index up to, but not including, the next '\r' found after index. For
		/// example, with "A: xy\r\n" and index 2, last is 5 and dst becomes " xy". If no '\r' is
		/// found, dst keeps its old value, and any exception is swallowed.
		/// </summary>
		private void ReadLine(int index,string src,ref string dst)
		{
			try
			{
				int last;
				last = src.IndexOf("\r",index+1);
				if ( last > 0 )
				{
					int leng = last-index;
					dst = src.Substring(index,leng);
				}

			}
			catch ( Exception e ) { e.ToString();}
		}

		/// <summary>
		/// Returns the rest of the line that follows the first case-sensitive match of constData
		/// anywhere in src, with double quotes removed. For example, "Subject:" in "Subject: \"Hi\"
		/// there\r\n" gives " Hi there", keeping the leading space. It returns "" when there is no
		/// match.
		/// </summary>
		private string ParseData(string constData,string src)
		{
			string dst="";
			int a = src.IndexOf(constData);		
			if(a<0)
				return dst;
			a=a+constData.Length;
			ReadLine(a,src,ref dst);
			dst = dst.Replace("\"","");
			return dst;
		}

		/// <summary>
		/// Compares the two strings from their last characters backwards, returning false at the
		/// first mismatch or when b is shorter than s. Callers use it to detect the CRLF "." CRLF
		/// line that ends a POP3 multi-line reply.
		/// </summary>
		private static bool EndsWith(StringBuilder b, string s)
		{
			int i = b.Length;
			int j = s.Length;

			if(i<j)
			{
				return false;
			}
			for(int k=0;k<j;k++)
			{
				if(s[j-k-1]!=b[i-k-1])
				{
					return false;
				}
			}
			return true;
		}

		//-------------------------------------
		//
		//return poped message (complete)
		//
		//-------------------------------------
		public string rcvMsg()
		{
			// Reads one byte more than the largest Receive, so writing the zero at rcv[bytesRcvd]
			// always stays inside the array.
			Byte[]  rcv = new Byte[1025];
			StringBuilder sb= new StringBuilder(1024);

			int bytesRcvd;			
			
			while(true)		
			{
				// Poll takes microseconds. Once the terminator has arrived, the loop waits only
				// 100 µs for more data; before that it waits up to 5,000,000 µs (5 s). A timeout
				// or a zero-byte read (peer closed) ends the loop.
				if (EndsWith(sb, "\r\n.\r\n")) 
				{
					if(!socket.Poll(100,SelectMode.SelectRead))
						break;					
				}
				else
				{
					if(!socket.Poll(5000000,SelectMode.SelectRead))
						break;																				
				}	

				bytesRcvd = socket.Receive(rcv,1024,SocketFlags.None);		
				if(bytesRcvd==0) 
					break;										
				rcv[bytesRcvd]=0;
				sb.Append(System.Text.Encoding.Default.GetChars ( rcv,0,bytesRcvd));
			}	

			// Reverses POP3 dot-stuffing. The "+OK" status line and the final terminator stay in
			// the returned text, which callers rely on when they test the first three characters.
			sb.Replace("\n..","\n.");	//dot-stuffing for beginning with '.'	
			return sb.ToString();
		}

		//-------------------------------------
		//
		//return poped message (up to the maximum download size)
		//
		//-------------------------------------
		public string rcvMaxMsg()
		{
			// Works like rcvMsg but also stops once the total bytes received reach
			// Form1.m_maxDownloadSize.
			Byte[]  rcv = new Byte[1025];
			StringBuilder sb= new StringBuilder(1024);

			int bytesRcvd = 0;			

			int totalBytes =0;
			
			do
			{
				if (EndsWith(sb, "\r\n.\r\n")) 
				{
					if(!socket.Poll(100,SelectMode.SelectRead))
						break;					
				}
				else
				{
					if(!socket.Poll(5000000,SelectMode.SelectRead))
						break;																				
				}				
			
				bytesRcvd = socket.Receive(rcv,1024,SocketFlags.None);	
				// The limit is checked only after a whole chunk is appended, so the result can
				// exceed it by up to 1023 bytes. For example, with a limit of 5000, five 1024-byte
				// reads (5120 bytes) end the loop.
				totalBytes += bytesRcvd;
				if(bytesRcvd==0) 
					break;										
				rcv[bytesRcvd]=0;
				sb.Append(System.Text.Encoding.Default.GetChars ( rcv,0,bytesRcvd));

			}while(totalBytes < ((Form1)m_poppa).m_maxDownloadSize);

			sb.Replace("\n..","\n.");	//dot-stuffing for beginning with '.'	
			return sb.ToString();
		}
		
		//--------------------------------------
		private string rcvLine()
		{
			// Keeps reading until a chunk ends in '\n', decoding each chunk as ASCII. A reply that
			// does not start with "+OK" throws, and the calling worker's outer catch turns that
			// into an error report.
			Byte[]  rcv = new Byte[1025];
			StringBuilder sb= new StringBuilder(1024);

			int bytesRcvd;
						
			do
			{
				bytesRcvd = socket.Receive(rcv,1024,SocketFlags.None);		
				if(bytesRcvd==0) 
					break;										
				rcv[bytesRcvd]=0;
				sb.Append(System.Text.Encoding.ASCII.GetChars ( rcv,0,bytesRcvd));
			}while(rcv[bytesRcvd-1] != '\n');	

			string line = sb.ToString();
			//check if (-ERR) or (+OK)
			if(!line.StartsWith(POS_STAT_IND))
			{			
				throw new Exception("Received negative response from POP3 server");
			}

			return line;				
		}
		//--------------------------------------
		private void sndMsg(string command)
		{
			// Appends CRLF and encodes as ASCII, so characters outside ASCII are sent as '?'. It
			// throws if Send reports fewer bytes than were prepared.
			command	+= termn;
			Byte[] buf = System.Text.Encoding.ASCII.GetBytes (command.ToCharArray ());
			int sndCount = socket.Send (buf, buf.Length , SocketFlags.None );

			if(sndCount != buf.Length)
			{
				throw new Exception("failed to send request to server");
			}
		}
		
		//--------------------------------------
		public void GetMessageText(string mserver,string uname, string pword, int msgnum)
		{
			m_server=mserver;
			m_uname=uname;
			m_pword=pword;
			// Callers pass a zero-based index; POP3 numbers messages from 1.
			m_msgNum = msgnum+1;
			QueryMessageText();
		}
		private void QueryMessageText()
		{
			string buffy="";		
		
			try
			{
				IPHostEntry ipHost=null;
				IPEndPoint ipEnd  = null;
				socket = null;
			
				bool connected=true;
				
				try
				{
					// Only the first resolved address is used, with an IPv4 stream socket on the
					// standard POP3 port.
					ipHost = Dns.GetHostByName(m_server);
					ipEnd  = new IPEndPoint(ipHost.AddressList[0],110);
					socket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
					socket.Connect(ipEnd);							
				}
				catch
				{
					connected=false;
				}

				if(connected)
				{
					if(socket!=null)
					{
						//-----------------------------------
						//connected to server
						//-----------------------------------
						buffy=rcvLine();
						if(buffy.Substring(0,3).Equals(POS_STAT_IND))
						{
							//------------------------------
							//sent username
							//------------------------------
							sndMsg(usercomm+m_uname);			//QUERY USERMAIL
							buffy = rcvLine();

							if(buffy.Substring(0,3).Equals(POS_STAT_IND))
							{
								//------------------------------
								//sent password
								//------------------------------
								sndMsg(passcomm+m_pword);		//QUERY PASSWORD

								buffy=rcvLine();

								if(buffy.Substring(0,3).Equals(POS_STAT_IND))
								{
									// When the owner's m_maxDownload is 1, RETR is read with the
									// size cap; otherwise the whole message is read. Either way,
									// the raw reply, including its status line, goes to the form
									// under "MessageText:".
									if(((Form1)m_poppa).m_maxDownload==1)
									{
										sndMsg(retrcomm+m_msgNum);	//QUERY MSG
										buffy=rcvMaxMsg();
									}
									else
									{
										sndMsg(retrcomm+m_msgNum);	//QUERY MSG
										buffy=rcvMsg();
									}
									
									//----------------------------------
									//PARSE RECEIVED 
									//----------------------------------
									if(buffy.Substring(0,3).Equals(POS_STAT_IND))
										((Form1)m_poppa).OnQueryEResults("MessageText:",buffy,"","","",false);	
									else
										((Form1)m_poppa).OnQueryEResults("MessageText:","Error!","","","",false);	
								}
								else
									((Form1)m_poppa).OnQueryEResults("MessageText:","Error!","","","",false);
							}
							else
								((Form1)m_poppa).OnQueryEResults("MessageText:","Error!","","","",false);
						}
						else
							((Form1)m_poppa).OnQueryEResults("MessageText:","Error!","","","",false);
					}
					else
						((Form1)m_poppa).OnQueryEResults("MessageText:","Error!","","","",false);
				}
				else
					((Form1)m_poppa).OnQueryEResults("MessageText:","Error!","","","",false);
			

				// The socket is closed only after the result has been reported. A second close
				// attempt in the catch path goes through KillNow.
				try
				{				
					//-----------------------------------
					//disconnected from server
					//-----------------------------------
					socket.Close();
					ipHost=null;
					ipEnd=null;
					socket = null;				
				}
				catch
				{}
			}		
			catch ( Exception )
			{
				// An error from any send or receive after connecting ends up here: the socket is
				// closed and a single "Error!" is reported.
				KillNow();
				((Form1)m_poppa).OnQueryEResults("MessageText:","Error!","","","",false);	
			}	

			
		}


		/// <summary>
		/// This function queries POP server to get the number of unread messages
		/// and the headers of each message.
		/// The results are reported to the main window
		/// </summary>
		public void QueryEMails(string mserver,string uname, string pword)
		{
			m_server=mserver;
			m_uname=uname;
			m_pword=pword;
			QueryE();
		}
		private void QueryE()
		{
			string 	buffy="";
			// "OKK" marks a run with no error so far; every failure path replaces it with text
			// starting "Error!". numMsg stays -1 until STAT has been parsed.
			string 	status="OKK";	//status code
			int		numMsg=-1;

			// Clearing first matters because Hashtable.Add throws on a duplicate key, and the
			// indexes restart at 0 on each run.
			m_htFrom.Clear();
			m_htSubject.Clear();
			m_htDateTime.Clear();
			m_htMsgSize.Clear();

			IPHostEntry ipHost=null;
			IPEndPoint ipEnd  = null;
			
			socket = null;
			try
			{
				bool connected=true;
				
				try
				{
					ipHost = Dns.GetHostByName(m_server);
					ipEnd  = new IPEndPoint(ipHost.AddressList[0],110);
					socket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
					socket.Connect(ipEnd);							
				}
				catch
				{
					connected=false;
					status="Error!  failed to connect";
				}

				if(connected)
				{
					if(socket!=null)
					{
						//-----------------------------------
						//connected to server
						//-----------------------------------
						buffy=rcvLine();
						if(buffy.Substring(0,3).Equals(POS_STAT_IND))
						{
							//------------------------------
							//sent username
							//------------------------------
							sndMsg(usercomm+m_uname);			//QUERY USERMAIL
							buffy = rcvLine();

							if(buffy.Substring(0,3).Equals(POS_STAT_IND))
							{
								//------------------------------
								//sent password
								//------------------------------
								sndMsg(passcomm+m_pword);		//QUERY PASSWORD
								buffy=rcvLine();

								if(buffy.Substring(0,3).Equals(POS_STAT_IND))
								{
									//------------------------------
									//sent STAT command
									//------------------------------
									sndMsg(statcomm);		//QUERY STAT
									buffy=rcvLine();

									if(buffy.Substring(0,3).Equals(POS_STAT_IND))
									{
										// For a STAT reply "+OK 3 1200\r\n", Substring(3) is " 3
										// 1200\r\n", its last space is at 2, and
										// buffy.Substring(3,2) is " 3", which Convert.ToInt32
										// parses as 3. The status line without its CRLF is then
										// passed to OnQueryNOEResults.
										numMsg = Convert.ToInt32(buffy.Substring(3, buffy.Substring(3).LastIndexOf(" ")));
									}
									else
									{
										status="Error!  "+buffy;
									}								
	
									((Form1)m_poppa).OnQueryNOEResults(buffy.Substring(0,buffy.Length-2));
								}
								else
								{
									status="Error!  "+buffy;
									numMsg=0;
								}
							}
							else
							{
								status="Error!  "+buffy;
							}
						}
						else
						{
							status="Error! "+buffy;
						}
					}
						
					// A count of -1 means STAT was never parsed, so the per-message loop, the
					// "DONEQE:" report and the QUIT are all skipped.
					if(numMsg>=0)
					{			
						string strMsgSize;
						string buff;
						string headerName;			
						int i_buff;

						for (int i = 0;i<numMsg;i++ )
						{
							buffy = "";
							strMsgSize="";
							buff="";
							headerName = "";

							// i_buff is the one-based number sent to the server; i is the
							// zero-based key used in the tables.
							i_buff = i+1;
							strMsgSize = i_buff.ToString();
							
							buff = listcomm+strMsgSize;
							sndMsg(buff);
							buffy=rcvLine();

							if(buffy.Substring(0,3).Equals(POS_STAT_IND))
							{									
								// Takes the size from a LIST reply. For example, "+OK 2 345\r\n"
								// loses "+OK " and then "2 ", leaving "345\r\n", which is cut at
								// '\r' to give "345".
								int xp=-1;
								string str = buffy;							
								xp=str.IndexOf(" ");
								str=str.Remove(0,xp+1);
								xp=str.IndexOf(" ");
								str=str.Remove(0,xp+1);	
								str = str.Substring(0,str.IndexOf('\r'));
								m_htMsgSize.Add(i,str);										

								// TOP n 1 asks for the message headers plus one body line, which
								// is enough for ParseData to find From, Subject and Date.
								buff = topcomm+strMsgSize+" 1";
								sndMsg(buff);
								buffy=rcvMsg();

								sndMsg(buff);
								buffy=rcvMsg();
											
								// + OK <buff length> octets 
								// (on the very next line) after that comes 
								// the message content...
								if(buffy.Substring(0,3).Equals(POS_STAT_IND))
								{
									buff="";	//reset
									headerName="";

									// The labels have no trailing space, so the stored values keep
									// a leading space. Each From value is also sent to the form
									// under "From:" as soon as it is parsed.
									headerName="From:";
									buff=ParseData(headerName,buffy);										

									m_htFrom.Add(i,buff);
									
									headerName="Subject:";
									ParseData(headerName,buffy);
									m_htSubject.Add(i,ParseData(headerName,buffy));
									
									headerName="Date:";
									ParseData(headerName,buffy);
									m_htDateTime.Add(i,ParseData(headerName,buffy));

									((Form1)m_poppa).OnQueryEResults("From:","",buff,"","",false);
								}
								else if( buffy.Substring(0,4).Equals("-ERR"))
								{
									// A failed message only records the error; the loop goes on
									// with the next number.
									status="Error!  "+buffy;
								}
							}
							else
							{
								status="Error!  "+buffy;
							}								
						}//end for

						((Form1)m_poppa).OnQueryEResults("DONEQE:","","","","",true);

						// QUIT is sent after "DONEQE:" has already been reported, and a failure to
						// send it is ignored.
						if(socket!=null)
							try
							{
								sndMsg(quitcomm);							
							}catch{}					
						try
						{			
							socket.Close();
						}
						catch{}
					}							
				}
			}
			catch ( Exception e )
			{
				// Any exception after connecting, such as a negative reply thrown by rcvLine,
				// becomes the status text reported below.
				status="Error!  "+e.Message;
			}

			try
			{		
				// The socket may already be closed or null here; both cases are swallowed.
				socket.Close();
				ipHost=null;
				ipEnd=null;
				socket = null;				
			}
			catch
			{}

			// A successful run with messages reports nothing more, since "DONEQE:" was already
			// sent. A successful run with zero messages sends "DONEZERO:" after "DONEQE:". Any
			// error sends "FINICODEQE:" with the status text.
			if(!status.Substring(0,3).Equals("OKK")||numMsg == 0)
			{
				if(status.Substring(0,3).Equals("OKK") && numMsg == 0)
					((Form1)m_poppa).OnQueryEResults("DONEZERO:","","","","",true);	
				else			
					((Form1)m_poppa).OnQueryEResults("FINICODEQE:",status,"","","",true);	
			}
		}



		//--------------------------------------
		public void DeleteMsgs(string mserver,string uname, string pword, IList dlist)
		{
			// Each list item's ToString is used directly as the DELE argument, so the items must
			// already be server message numbers.
			m_deleteList = dlist;
			m_server=mserver;
			m_uname=uname;
			m_pword=pword;
			DeleteEM();
		}
		//--------------------------------------
		private void DeleteEM()
		{		
				string	buffy="";	
				bool go=false;
				bool deleted=false;
				string retstr = "OKK";
				
				//--------------------------------
				//
				// connecting to server
				//
				//--------------------------------

				IPHostEntry ipHost=null;
				IPEndPoint ipEnd  = null;

				socket = null;
				
				bool connected=true;
				
				try
				{
					try
					{
						ipHost = Dns.GetHostByName(m_server);
						ipEnd  = new IPEndPoint(ipHost.AddressList[0],110);
						socket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
						socket.Connect(ipEnd);							
					}
					catch
					{
						connected=false;
						retstr = "Error!  failed to connect";
					}

					if(connected)
					{
						if(socket!=null)
						{
							//-----------------------------------
							//connected to server
							//-----------------------------------
							buffy=rcvLine();

							if(buffy.Substring(0,3).Equals(POS_STAT_IND))
							{
								//------------------------------
								//sent username
								//------------------------------
								sndMsg(usercomm+m_uname);			//QUERY USERMAIL
								buffy = rcvLine();

								if(buffy.Substring(0,3).Equals(POS_STAT_IND))
								{
									//------------------------------
									//sent password
									//------------------------------
									sndMsg(passcomm+m_pword);		//QUERY PASSWORD
									buffy=rcvLine();

									if(buffy.Substring(0,3).Equals(POS_STAT_IND))
									{
										// go becomes true only after the server accepts USER and
										// PASS; only then is DELE sent.
										go = true;				
									}
								}
								else
								{
									retstr = "Error! "+buffy;
								}
											
							}	
							else
							{
								retstr = "Error! "+buffy;
							}

						}
					}
				}
				catch
				{
					retstr = "Error! ";
				}

				if(go)
				{
					string failedlist="";
					
					//-------------------------------------
					//
					//	sent DELE protocol
					//
					//------------------------------------
					try
					{
						// All numbers are sent in one session. Under POP3, DELE only marks a
						// message, and numbering does not shift within a session, so later numbers
						// still refer to the intended messages.
						for (int i = 0;i<m_deleteList.Count;i++ )
						{
							sndMsg(delecomm+m_deleteList[i].ToString());
							buffy=rcvLine();
							if(!buffy.Substring(0,3).Equals(POS_STAT_IND))
							{
								// Numbers whose reply is not "+OK" are collected, separated by
								// spaces, for the error text.
								failedlist = failedlist +m_deleteList[i].ToString()+" ";  
							}
						}

						if(failedlist.Length != 0)
						{
							retstr = "Error! Following emails NOT deleted : "+failedlist;
						}
						else
							deleted = true;
					}
					catch
					{
						retstr = "Error! ";
					}
				}
			
				//it is okay! to send quit
				try
				{ 
					// QUIT is sent whenever a socket was connected, even after a failed login.
					// Under POP3, QUIT is what commits the marked deletions.
					if(connected && socket!=null)
					{
						sndMsg(quitcomm);
					}
				
				}
				catch
				{}
			try
			{
				//--------------------------------------
				//
				// diconnecting to server
				//
				//--------------------------------------
	
					socket.Close();
					ipHost=null;
					ipEnd=null;
					socket = null;
			}
			catch
				{}

				if(deleted) //refresh if success
				{
					// On full success a new session lists the mailbox again with the stored
					// credentials, and that session sends its own result reports.
					QueryEMails(m_server,m_uname,m_pword);
				}
				else
				{
					((Form1)m_poppa).OnQueryEResults("FINICODEQE:",retstr,"","","",true);
				}
		}


		/// <summary>
		/// sel must be a zero-based key filled by the last QueryE. A missing key makes the
		/// Hashtable indexer return null, and ToString then throws.
		/// </summary>
		public void QuerySelectedItemInfo(int sel)
		{
			((Form1)m_poppa).OnQueryEResults("QueryAll:",m_htSubject[sel].ToString(),m_htFrom[sel].ToString(),m_htDateTime[sel].ToString(),m_htMsgSize[sel].ToString(),true);
		}
	}
}
