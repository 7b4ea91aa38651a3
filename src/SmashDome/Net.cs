/*
 * Connects to a game server over TCP in Start, sends LOGIN and starts a reader thread that cuts
 * the incoming bytes into JSON Message objects and dispatches them in TranslateMsg. Joins and
 * leaves are queued under a mutex and handled in Update, which spawns or destroys the matching
 * objects on the main thread, while MOVE data goes straight into the spawned object's PlayerVR
 * fields. Update also sends the local player's pose as MOVE whenever it changes, at most once per
 * sendDelay. Outgoing messages are ASCII JSON from Net.MsgToBytes, not the binary form of
 * Message.MsgToBytes. On quit it sends LOGOUT and closes the connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using System.Text;            // Encoding, ASCII
using System.Net.Sockets;     // TcpClient, NetworkStream
using UnityStandardAssets.Characters.FirstPerson;


namespace SmashDome
{
    /// <summary>
    /// JsonUtility reads and writes the public fields of this class, so each field name is a JSON
    /// key on the wire. Renaming or retyping a field changes the format the server sees.
    /// </summary>
    [System.Serializable]
    public class Message
    {
        /// <summary>
        /// type holds one of Net's codes, 1 to 6. from is the sender's player id. A playerType of 2
        /// tells Move that the hand fields carry data.
        /// </summary>
        public int type;
        public int from;
        public int playerType;

        // Player Position.
        public float x;
        public float y;
        public float z;

        // Left Hand Position
        public float lHx;
        public float lHy;
        public float lHz;
        
        // Right Hand Position
        public float rHx;
        public float rHy;
        public float rHz;

        // Player Rotation.
        public float xr;
        public float yr;
        public float zr;
        public float wr;

        // Left Hand Rotation
        public float lHxr;
        public float lHyr;
        public float lHzr;
        public float lHwr;
        
        // Right Hand Rotation
        public float rHxr;
        public float rHyr;
        public float rHzr;
        public float rHwr;

        /// <summary>
        /// Every field not set here stays zero, and the zero values are still written into the
        /// JSON.
        /// </summary>
        public Message(int type)
        {
            this.type = type;
        }

        /// <summary>
        /// Takes playerType before from, unlike the overloads below, which take from second. Net's
        /// LOGIN, SYNC and LOGOUT calls rely on this order.
        /// </summary>
        public Message(int type, int playerType, int from)
        {
            this.type = type;
            this.from = from;
            this.playerType = playerType;
        }

        public Message(int type, int from, float x, float y, float z)
        {
            this.type = type;
            this.from = from;
            this.x = x;
            this.y = y;
            this.z = z;
        }

        // Rotate message
        public Message(int type, int from, float xr, float yr, float zr, float wr)
        {
            this.type = type;
            this.from = from;
            this.xr = xr;
            this.yr = yr;
            this.zr = zr;
            this.wr = wr;
        }

        /// <summary>
        /// Hand values default to zero, so a body-only MOVE still carries zeroed hand fields.
        /// Receivers only apply them when playerType is 2.
        /// </summary>
        public Message(int type, int from, int playerType, float x, float y, float z, float xr, float yr, float zr, float wr, 
            float lHx = 0.0f, float lHy = 0.0f, float lHz = 0.0f, float lHxr = 0.0f, float lHyr = 0.0f, float lHzr = 0.0f, float lHwr = 0.0f,
            float rHx = 0.0f, float rHy = 0.0f, float rHz = 0.0f, float rHxr = 0.0f, float rHyr = 0.0f, float rHzr = 0.0f, float rHwr = 0.0f)
        {
            this.type = type;
            this.from = from;
            this.playerType = playerType;
            this.x = x;
            this.y = y;
            this.z = z;
            this.xr = xr;
            this.yr = yr;
            this.zr = zr;
            this.wr = wr;

            this.lHx = lHx;
            this.lHy = lHy;
            this.lHz = lHz;
            this.lHxr = lHxr;
            this.lHyr = lHyr;
            this.lHzr = lHzr;
            this.lHwr = lHwr;

            this.rHx = rHx;
            this.rHy = rHy;
            this.rHz = rHz;
            this.rHxr = rHxr;
            this.rHyr = rHyr;
            this.rHzr = rHzr;
            this.rHwr = rHwr;
        }

        /// <summary>
        /// Packs each field as 4 bytes in the machine's byte order. The w components are not
        /// written, so the result is 84 bytes: 3 ints followed by 18 floats.
        /// </summary>
        public byte[] MsgToBytes()
        {
            var bytes = new List<byte>();
            var converted = BitConverter.GetBytes(this.type);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.from);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.playerType);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.x);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.y);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.z);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);

            // Left Hand position
            converted = BitConverter.GetBytes(this.lHx);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.lHy);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.lHz);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);

            // Right Hand position
            converted = BitConverter.GetBytes(this.rHx);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.rHy);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.rHz);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);

            // Rotation
            converted = BitConverter.GetBytes(this.xr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.yr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.zr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);

            // Left Hand rotation
            converted = BitConverter.GetBytes(this.lHxr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.lHyr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.lHzr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);

            // Right Hand rotation
            converted = BitConverter.GetBytes(this.rHxr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.rHyr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);
            converted = BitConverter.GetBytes(this.rHzr);
            bytes.Add(converted[0]);
            bytes.Add(converted[1]);
            bytes.Add(converted[2]);
            bytes.Add(converted[3]);

            return bytes.ToArray();
        }
    }

	//This class sends and receives JSON messages
	public class Net : MonoBehaviour 
	{
		/// <summary>
		/// This is the item passed from the reader thread to Update. Update reads only its id.
		/// </summary>
		public struct NewPlayer 
		{
			public int id;
			public int type;
		}

		//Client sends message to server
		private const int LOGIN = 1;
        private const int LOGOUT = 2;
        /// <summary>
        /// TranslateMsg acts on LOGIN, MOVE, ADDPLAYER and REMPLAYER when they arrive. Any other
        /// code, SYNC and LOGOUT included, is ignored there.
        /// </summary>
        private const int SYNC = 3;
        private const int MOVE = 4;

		//Server broadcasts message to clients
		private const int ADDPLAYER = 5;
		private const int REMPLAYER = 6;
        /// <summary>
        /// Sent in LOGIN, SYNC, LOGOUT and every local MOVE. A value of 2 is what Move treats as
        /// carrying hand data.
        /// </summary>
        public int playerType = 1;
        // The game server's address.
        public string host = "203.0.113.10";
        public int port = 55555;

        /// <summary>
        /// Set from the LOGIN reply on the reader thread and read by Update on the main thread. It
        /// is 0 until that reply arrives.
        /// </summary>
        private int id;
        /// <summary>
        /// Minimum number of seconds between two MOVE sends from Update.
        /// </summary>
        private float sendDelay = 0.03f;


        private TcpClient cli;                // Client connection
        /// <summary>
        /// Obtained once in Start and shared by RecvMsg and by SendMsg, which runs on both threads.
        /// </summary>
        private NetworkStream stream;        // stream connection

		/// <summary>
		/// Seconds since the last MOVE send, capped in Update.
		/// </summary>
		private float curTime;
        public GameObject playerPrefab;
        /// <summary>
        /// Prefab spawned in Update for every remote player.
        /// </summary>
        public GameObject PCPlayer;
        public GameObject VRPlayer;

		/// <summary>
		/// Guards addPlayerQ and destroyQ across the reader thread and the main thread.
		/// </summary>
		private Mutex mutex = new Mutex();
		/// <summary>
		/// players maps id to spawned GameObject, and playersPos maps id to its PlayerVR component.
		/// Both use the id as key.
		/// </summary>
		private Hashtable players = new Hashtable();
		private Hashtable playersPos = new Hashtable();
		/// <summary>
		/// The reader thread only enqueues. Update drains the queues, because Unity objects must be
		/// created and destroyed on the main thread. Both sides hold mutex while they touch a queue.
		/// </summary>
		private Queue<NewPlayer> addPlayerQ = new Queue<NewPlayer>();
		private Queue<int> destroyQ = new Queue<int>();
        public GameObject removeComponents;

		/// <summary>
		/// Set only when the local player's own id comes off addPlayerQ. Until then Update sends no
		/// MOVE.
		/// </summary>
		private bool logged_in = false;
		public GameObject localPlayer;
		/// <summary>
		/// The pose last sent as MOVE, compared each frame to decide whether to send again.
		/// </summary>
		private Vector3 prevPos;
		private Quaternion prevRot;

        private Vector3 prevLeftHandPos;
        private Quaternion prevLeftHandRot;
        private Vector3 prevRightHandPos;
        private Quaternion prevRightHandRot;

        public GameObject lHand;
        public GameObject rHand;
        Quaternion rotation;

        /// <summary>
        /// Receives the local player object once log-in completes.
        /// </summary>
        public Octree tree;

        // Initialization
        void Start()
        {
			// Connect blocks Start until it connects or fails. A failure is only logged, which
			// leaves cli unconnected and starts no reader.
			cli = new TcpClient();
            // Initialize TcpClient - connects to specified server
            try
            {
                cli.Connect(host, port);
            }
            catch (SocketException e)
            {
                Debug.Log(e.Message);
            }

            // If connected
            if (cli.Connected)
            {
                try
                {

                    // get the data stream
                    stream = cli.GetStream();

                    Debug.Log("Connected");
					
                    // send the message
					Message msg = new Message(LOGIN, playerType, 1);
					// LOGIN goes out before the reader thread exists, so the reply waits in the
					// stream until RecvMsg reads it.
					SendMsg(msg);
					// The thread keeps reading until the stream ends or throws. Closing cli in
					// OnApplicationQuit ends it through one of those paths.
					Thread receiver = new Thread(RecvMsg);
					receiver.Start();

                }

                catch (SocketException e)
                {

                    // Something went wrong
                    Debug.Log(e.StackTrace);

                }
            }
            else
            {

                Debug.Log("Not Connected");

            }
        }
		
		/// <summary>
		/// Runs on its own thread. It builds one string per message from single bytes, each cast
		/// straight to a char, and hands the string to TranslateMsg. A message is taken to end at
		/// the first '}' byte, which fits Message's flat JSON because it has no nested objects.
		/// </summary>
		public void RecvMsg()
		{
            try
            {
                while(true)
                {
                    string str = string.Empty;
                    int i;
                    do
                    {
                        i = stream.ReadByte();
                        // -1 means the server closed the stream. The thread then ends quietly and
                        // any partial message is dropped.
                        if (i == -1)
                        {
                            return;
                        }
                        str += (char)i;
                    } while (i != '}');
                    
                    // Messages are handled here, one at a time, in the order they arrive.
                    TranslateMsg(str);
                }
            }
            catch(Exception e)
            {
                // Any exception, whether from reading or from TranslateMsg, ends this thread, and
                // nothing here starts reading again.
                Debug.Log("Exception Handled " + e.StackTrace);
            }
        }
        
        //Convert message to byte array
        private byte[] MsgToBytes(Message obj)
        {
			// No length prefix or separator is written, so the JSON's closing '}' is the only end
			// marker.
			string str = JsonUtility.ToJson(obj);
            return Encoding.ASCII.GetBytes(str);
        }
        
		//Convert JSON to message
		private Message JsonToMsg(string json)
		{
            try
            {
                // Keys missing from the JSON leave their fields at zero, so a message without hand
                // keys yields zero hand values.
                Message item = JsonUtility.FromJson<Message>(json);
                return item;
            }
            catch (Exception e)
            {
                
                Message item = JsonUtility.FromJson<Message>(json);
                return item;
                
            }
			
		}
        
        //Interpret incoming messages
		public void TranslateMsg(string json)
        {
			// Called on the reader thread, so anything it touches directly, such as id and
			// PlayerVR fields, is shared with the main thread.
			Message msg = JsonToMsg(json);
			Debug.Log(json);
            switch (msg.type)
            {
                default:
                    break;
                
				case LOGIN:
					Debug.Log("login");
					// The from field of the LOGIN reply is taken as this client's id.
					id = msg.from;
					// Answers with SYNC at once, carrying the new id, before the local player is
					// even queued.
					var syncMsg = new Message(SYNC, playerType, id);
					SendMsg(syncMsg);
					Login(id);
					break;
				case MOVE:
					Debug.Log("Move");
					// Move is not queued. It writes PlayerVR fields here, and PlayerVR.Update
					// applies them on the main thread.
					Move(msg);
					break;
				case ADDPLAYER:
					Debug.Log("AddPlayer");
					AddPlayer(msg);
					break;
				case REMPLAYER:
					Debug.Log("RemovePlayer");
					RemovePlayer(msg);
					break;
            }
        }
        
        // Send client message to server
        public void SendMsg(Message msg)
        {
                        
            try
            {
                // Any failure, including a null stream when Start never connected, is caught and
                // logged, so the message is lost.
                byte[] bytes = MsgToBytes(msg);

                // SYNC goes out from the reader thread and MOVE from Update, one write at a time.
                lock (cli)
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                UnityEngine.Debug.Log("MESSAGE SENT");
            }
            catch (Exception e)
            {

                Debug.Log(e.StackTrace);

            }
        }
		
        // Queue the local player.
        public void Login(int id) 
		{
			// Queues this client's own id. Update matches it against id and treats it as the local
			// player instead of spawning a copy.
			NewPlayer p = new NewPlayer();
			p.id = id;
			p.type = 0;	//Player;
			mutex.WaitOne();
			addPlayerQ.Enqueue(p);
			mutex.ReleaseMutex();
		}

        // Player movement.
		public void Move(Message msg)
		{
            try
            {
            Debug.Log(msg.from);
			// A MOVE for an id not yet spawned finds no PlayerVR. The resulting exception is caught,
			// so that update is dropped.
			PlayerVR p = ((PlayerVR)playersPos[msg.from]);
			// The body pose is always applied, and all four quaternion components arrive in the
			// JSON.
			Vector3 v = new Vector3(msg.x,msg.y,msg.z);
			p.position = v;
			p.rotate = new Quaternion (msg.xr, msg.yr, msg.zr, msg.wr);
            // Only playerType 2 updates the hands. Otherwise the last hand pose stays.
            if (msg.playerType == 2)
            {
                v = new Vector3(msg.lHx, msg.lHy, msg.lHz);
                Quaternion handRot = new Quaternion(msg.lHxr, msg.lHyr, msg.lHzr, msg.lHwr);
                p.lHandPos = v;
                p.lHandRot = handRot;

                v = new Vector3(msg.rHx, msg.rHy, msg.rHz);
                handRot = new Quaternion(msg.rHxr, msg.rHyr, msg.rHzr, msg.rHwr);
                p.rHandPos = v;
                p.rHandRot = handRot;
            }
            }catch(Exception e)
            {
                
            }
		}
        
        // Player rotation
        public void Rotate(Message msg)
        {
            try
            {
			// Same lookup as Move, but sets only the body rotation. An unknown id gives null, and
			// the resulting exception is caught.
			PlayerVR p = ((PlayerVR)playersPos[msg.from]);
			Quaternion q = new Quaternion (msg.xr, msg.yr, msg.zr, msg.wr);
			p.rotate = q;
            }catch(Exception e)
            {
                
            }
        }
        
        // Add the player.
		public void AddPlayer(Message msg)
		{
			// pData.type receives msg.type, which is the ADDPLAYER code, and Update does not read
			// it.
			NewPlayer pData = new NewPlayer();
			pData.id = msg.from;
			pData.type = msg.type; 
			mutex.WaitOne();
			addPlayerQ.Enqueue(pData);
			mutex.ReleaseMutex();
		}
		
		/// <summary>
		/// Only the id is queued here. Update destroys the object on the main thread.
		/// </summary>
		public void RemovePlayer(Message msg)
		{
			mutex.WaitOne();
			destroyQ.Enqueue(msg.from);
			mutex.ReleaseMutex();
		}
		
		void Update()
		{
			// Each pass drains every queued join before handling leaves. So a join and a leave
			// queued in the same frame for one id spawn the object and then destroy it in that
			// frame.
			while(addPlayerQ.Count > 0)
			{
				mutex.WaitOne();
				NewPlayer pData = addPlayerQ.Dequeue();
				mutex.ReleaseMutex();
				if(pData.id != id)
				{
                    // GetComponentInChildren<Transform>() returns this object's own Transform,
                    // because Unity checks the object itself first. Each remote player therefore
                    // becomes a child of this Net object.
                    GameObject p = Instantiate(PCPlayer, GetComponentInChildren<Transform>());
                    p.name = "NetworkPlayer:" + pData.id;
                    // Hashtable.Add throws ArgumentException on a key already present, so a second
                    // ADDPLAYER for one id aborts the rest of this Update.
                    players.Add(pData.id, p);

                    if (p == null)
                    {
                        Debug.Log("ERROR");
                    }
					playersPos.Add(pData.id, p.GetComponent<PlayerVR>());
                    // Disabling these stops the copy from taking local input, playing its audio or
                    // rendering from its own camera. Its pose comes only from MOVE data.
                    p.GetComponent<CharacterController>().enabled = false;
					p.GetComponent<FirstPersonController>().enabled = false;
					p.GetComponent<AudioSource>().enabled = false;
					p.GetComponentInChildren<Camera>().enabled = false;
					// Lifts the new copy one unit on y above where it spawned.
					p.transform.position += new Vector3(0,1,0);
					
					// Sends this client's current position and rotation each time another player is spawned.
					// playerType 0: no hands go with it, so receivers keep the hands they have.
					SendMsg(new Message(MOVE, id, 0, localPlayer.transform.position.x, localPlayer.transform.position.y, localPlayer.transform.position.z, localPlayer.transform.rotation.x, localPlayer.transform.rotation.y, localPlayer.transform.rotation.z, localPlayer.transform.rotation.w));
					
				}else if (pData.id == id ){
					// For its own id, the existing localPlayer is renamed and handed to tree. The
					// current pose is stored as already sent, so the first MOVE waits for a
					// change.
					localPlayer.name = "NetworkPlayer:" + pData.id;
					tree.player = localPlayer;
					logged_in = true;
					prevPos = localPlayer.GetComponent<Transform>().position;
					prevRot = localPlayer.GetComponent<Transform>().rotation;
				}
			}
			// For a missing id, the Hashtable indexer gives null, and Hashtable.Remove of a
			// missing key does nothing.
			while(destroyQ.Count > 0){
				mutex.WaitOne();
				int playerId = destroyQ.Dequeue();
				mutex.ReleaseMutex();
				Destroy((GameObject)players[playerId]);
				players.Remove(playerId);
				playersPos.Remove(playerId);
			}
			// Without localPlayer nothing is sent, and the failure is logged every frame.
			if(localPlayer!= null){
				Debug.Log("IN THE LOCAL PLAYER");
				Transform trans = localPlayer.GetComponent<Transform>();

                Transform lHandTran = lHand != null ? lHand.transform : null; // left hand transform
                Transform rHandTran = rHand != null ? rHand.transform : null; // right hand transform

                // curTime stops growing once it reaches sendDelay + 1, which is 1.03 s. After a
                // long idle spell, the next pose change sends at once and the value stays bounded.
                if (curTime < sendDelay+1.0f){
					curTime += Time.deltaTime;
				}
				// A send needs log-in, the delay to have passed and a change in body pose; hand
				// movement alone sends nothing. At 90 fps, a frame is about 0.011 s, so a moving
				// player sends every third frame.
				if(logged_in && curTime > sendDelay && (prevPos != trans.position || prevRot != trans.rotation)){
					Vector3 v = trans.position;
					Quaternion q = trans.rotation;
					// Resetting here, and not every frame, makes the delay count from the last
					// send.
					curTime = 0;
					prevPos = v;
					prevRot = q;

                    // Having both hands marks a VR rig. Hand positions are sent as localPosition,
                    // relative to their parents, while hand rotations are sent in world space.
                    if (lHand != null && rHand != null) // is vr player
                    {
                        
                        SendMsg(new Message(MOVE, id, playerType, v.x, v.y, v.z, q.x, q.y, q.z, q.w, lHandTran.localPosition.x, lHandTran.localPosition.y, lHandTran.localPosition.z, lHandTran.rotation.x, lHandTran.rotation.y, lHandTran.rotation.z,
                            lHandTran.rotation.w, rHandTran.localPosition.x, rHandTran.localPosition.y, rHandTran.localPosition.z, rHandTran.rotation.x, rHandTran.rotation.y, rHandTran.rotation.z, rHandTran.rotation.w));
                        
                    }
                    else // is pc player
                    {
                        // Sends the body only; the hand arguments default to zero.
                        SendMsg(new Message(MOVE, id, playerType, v.x, v.y, v.z, q.x, q.y, q.z, q.w));
                    }

				}
			}else
				Debug.Log("Failed to load player");
        }

        private void OnApplicationQuit()
        {
            // LOGOUT uses the type, playerType, from constructor. Closing cli afterwards ends the
            // reader thread's loop.
            SendMsg(new Message(LOGOUT, playerType,id));
            cli.Close();
        }

    }
}
