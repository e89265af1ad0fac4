// Stand-in for SQL Server: one client connection speaking TDS 7.4 (MS-TDS) without TLS:
// PRELOGIN, LOGIN7, SQL batches, sp_executesql RPC calls, transaction manager requests, attention.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

sealed class TdsSession
{
	const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
	const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
	static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
	static readonly Encoding Ansi = Encoding.Latin1;

	readonly NetworkStream m_stream;
	readonly SqlEngine m_engine;
	readonly SessionState m_state = new();
	int m_packetSize = 4096;
	long m_transactionId;

	public TdsSession(TcpClient client, SqlEngine engine)
	{
		m_stream = client.GetStream();
		m_engine = engine;
	}

	public void Run()
	{
		try
		{
			m_state.Db = m_engine.Open(m_state);
			while (true)
			{
				var (type, status, payload) = ReadMessage();
				if (payload == null) return;
				// The reset-connection status bits only roll back the open transaction and restore
				// the login database here. SQL Server also resets the rest of the session state,
				// such as SET options and temporary tables.
				if ((status & 0x18) != 0) Reset();
				switch (type)
				{
					case PreLogin: SendPreLogin(); break;
					case Login7: DoLogin(payload); break;
					case Batch: DoBatch(payload); break;
					case Rpc: DoRpc(payload); break;
					case TransactionManager: DoTransaction(payload); break;
					case Attention: Send(Done(0xFD, DoneAttn, 0)); break;
				}
			}
		}
		catch (IOException) { }
		catch (ObjectDisposedException) { }
		finally
		{
			m_state.Transaction?.Dispose();
			m_state.Db?.Dispose();
			m_stream.Dispose();
		}
	}

	void Reset()
	{
		m_state.Transaction?.Rollback();
		m_state.Transaction = null;
		m_state.Database = m_state.LoginDatabase;
	}

	(byte, byte, byte[]) ReadMessage()
	{
		var body = new MemoryStream();
		var header = new byte[8];
		byte type = 0, firstStatus = 0;
		bool first = true;
		while (true)
		{
			if (!ReadExactly(header)) return (0, 0, null);
			int length = (header[2] << 8) | header[3];
			var data = new byte[length - 8];
			if (!ReadExactly(data)) return (0, 0, null);
			if (first) { type = header[0]; firstStatus = header[1]; first = false; }
			body.Write(data);
			if ((header[1] & 0x01) != 0) return (type, firstStatus, body.ToArray());
		}
	}

	bool ReadExactly(byte[] buffer)
	{
		int read = 0;
		while (read < buffer.Length)
		{
			int n = m_stream.Read(buffer, read, buffer.Length - read);
			if (n == 0) return false;
			read += n;
		}
		return true;
	}

	/// <summary>Sends a reply in packets no larger than the negotiated size.</summary>
	void Send(byte[] message)
	{
		int chunk = m_packetSize - 8, offset = 0;
		byte id = 1;
		do
		{
			int n = Math.Min(chunk, message.Length - offset);
			var packet = new byte[n + 8];
			packet[0] = Reply;
			packet[1] = (byte)(offset + n >= message.Length ? 0x01 : 0x00);
			packet[2] = (byte)((n + 8) >> 8);
			packet[3] = (byte)(n + 8);
			packet[6] = id++;
			Array.Copy(message, offset, packet, 8, n);
			m_stream.Write(packet);
			offset += n;
		} while (offset < message.Length);
	}

	void SendPreLogin()
	{
		// VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS, terminator
		var options = new (byte token, byte[] data)[]
		{
			(0x00, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }),
			(0x01, new byte[] { 0x02 }),
			(0x02, new byte[] { 0x00 }),
			(0x03, new byte[0]),
			(0x04, new byte[] { 0x00 }),
		};
		var msg = new MemoryStream();
		int offset = options.Length * 5 + 1;
		foreach (var (token, data) in options)
		{
			msg.WriteByte(token);
			msg.WriteByte((byte)(offset >> 8)); msg.WriteByte((byte)offset);
			msg.WriteByte((byte)(data.Length >> 8)); msg.WriteByte((byte)data.Length);
			offset += data.Length;
		}
		msg.WriteByte(0xFF);
		foreach (var (_, data) in options) msg.Write(data);
		Send(msg.ToArray());
	}

	/// <summary>
	/// Any login is accepted: the user name and password are never read, unlike SQL Server, which
	/// authenticates them. Only the requested packet size and the database are taken from the
	/// packet.
	/// </summary>
	void DoLogin(byte[] login)
	{
		int requested = BitConverter.ToInt32(login, 8);
		string database = LoginString(login, 68);
		m_state.LoginDatabase = m_state.Database = string.IsNullOrEmpty(database) ? "master" : database;
		var w = new TokenWriter();
		w.EnvChange(1, m_state.Database, "master");
		w.EnvChangeBytes(7, Collation, new byte[0]);
		m_packetSize = requested >= 512 && requested <= 32767 ? requested : 4096;
		w.EnvChange(4, m_packetSize.ToString(), "4096");
		// LOGINACK: SQL_TSQL, TDS 7.4, program name and version 16.0.1000
		var ack = new TokenWriter();
		ack.Byte(0x01);
		ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
		ack.BVarchar("Microsoft SQL Server");
		ack.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
		var loginAck = ack.ToArray();
		w.Byte(0xAD); w.UShort((ushort)loginAck.Length); w.Bytes(loginAck);
		w.Bytes(Done(0xFD, 0, 0));
		Send(w.ToArray());
	}

	static string LoginString(byte[] login, int at)
	{
		int offset = BitConverter.ToUInt16(login, at), length = BitConverter.ToUInt16(login, at + 2);
		return Encoding.Unicode.GetString(login, offset, length * 2);
	}

	static int SkipHeaders(byte[] payload)
	{
		// ALL_HEADERS: total length first (TDS 7.2 and later)
		return payload.Length >= 4 ? BitConverter.ToInt32(payload, 0) : 0;
	}

	void DoBatch(byte[] payload)
	{
		int start = SkipHeaders(payload);
		string sql = Encoding.Unicode.GetString(payload, start, payload.Length - start);
		Respond(sql, new Dictionary<string, object>(), false);
	}

	void DoRpc(byte[] payload)
	{
		var r = new TdsReader(payload, SkipHeaders(payload));
		ushort nameLength = r.UShort();
		// The procedure name or id is read and dropped, so every call runs as sp_executesql. The
		// first value is the SQL text, the second is skipped and the rest become parameters,
		// whereas SQL Server runs whichever procedure is named.
		if (nameLength == 0xFFFF) r.UShort(); else r.Unicode(nameLength);   // sp_executesql (id 10)
		r.UShort();
		var values = new List<(string name, object value)>();
		while (!r.End)
		{
			string name = r.Unicode(r.Byte());
			r.Byte();
			values.Add((name, r.TypedValue()));
		}
		string sql = Convert.ToString(values[0].value);
		var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		foreach (var (name, value) in values.Skip(2)) parameters[name] = value;
		Respond(sql, parameters, true);
	}

	void Respond(string sql, Dictionary<string, object> parameters, bool rpc)
	{
		var w = new TokenWriter();
		byte inner = rpc ? (byte)0xFF : (byte)0xFD;
		try
		{
			var results = m_engine.Execute(m_state, sql, parameters);
			for (int i = 0; i < results.Count; i++)
			{
				var res = results[i];
				bool last = !rpc && i == results.Count - 1;
				if (res.NewDatabase != null) { w.EnvChange(1, res.NewDatabase, res.OldDatabase); if (last) w.Bytes(Done(inner, 0, 0)); continue; }
				if (res.Columns != null) w.ResultSet(res.Columns, res.Rows);
				long count = res.Columns != null ? res.Rows.Count : res.Count;
				w.Bytes(Done(inner, (ushort)(DoneCount | (last ? 0 : DoneMore)), count));
			}
			if (rpc) { w.Byte(0x79); w.Int(0); w.Bytes(Done(0xFE, 0, 0)); }
			else if (results.Count == 0) w.Bytes(Done(0xFD, 0, 0));
		}
		catch (Exception ex)
		{
			int number = ex is SqlServerError se ? se.Number : 50000;
			w.Error(number, ex.Message);
			w.Bytes(Done(rpc ? (byte)0xFE : (byte)0xFD, DoneError, 0));
		}
		Send(w.ToArray());
	}

	void DoTransaction(byte[] payload)
	{
		int at = SkipHeaders(payload);
		ushort request = BitConverter.ToUInt16(payload, at);
		var w = new TokenWriter();
		byte[] id = BitConverter.GetBytes(m_transactionId);
		// Only begin, commit and rollback requests have an effect here. Any other request, such as
		// a save point, gets a bare DONE, whereas SQL Server carries it out.
		switch (request)
		{
			case 5:   // begin
				// The isolation level and the transaction name sent with a begin request are
				// ignored in this stub.
				m_state.Transaction = m_state.Db.BeginTransaction();
				id = BitConverter.GetBytes(++m_transactionId);
				w.EnvChangeBytes(8, id, new byte[0]);
				break;
			case 7:   // commit
				m_state.Transaction?.Commit();
				m_state.Transaction = null;
				w.EnvChangeBytes(9, new byte[0], id);
				break;
			case 8:   // rollback
				m_state.Transaction?.Rollback();
				m_state.Transaction = null;
				w.EnvChangeBytes(10, new byte[0], id);
				break;
		}
		w.Bytes(Done(0xFD, 0, 0));
		Send(w.ToArray());
	}

	static byte[] Done(byte token, ushort status, long count)
	{
		var w = new TokenWriter();
		w.Byte(token); w.UShort(status); w.UShort(0xC1); w.Long(count);
		return w.ToArray();
	}

	/// <summary>Writes the tokens of a reply.</summary>
	sealed class TokenWriter
	{
		readonly MemoryStream m_buffer = new();

		public byte[] ToArray() => m_buffer.ToArray();
		public void Byte(byte b) => m_buffer.WriteByte(b);
		public void Bytes(byte[] b) => m_buffer.Write(b);
		public void UShort(ushort v) => m_buffer.Write(BitConverter.GetBytes(v));
		public void Int(int v) => m_buffer.Write(BitConverter.GetBytes(v));
		public void Long(long v) => m_buffer.Write(BitConverter.GetBytes(v));
		public void BVarchar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			Byte(0xE3);
			UShort((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
			Byte(type); BVarchar(newValue); BVarchar(oldValue);
		}

		public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
		{
			Byte(0xE3);
			UShort((ushort)(3 + newValue.Length + oldValue.Length));
			Byte(type);
			Byte((byte)newValue.Length); Bytes(newValue);
			Byte((byte)oldValue.Length); Bytes(oldValue);
		}

		public void Error(int number, string message)
		{
			string server = Environment.MachineName;
			if (message.Length > 4000) message = message.Substring(0, 4000);
			Byte(0xAA);
			UShort((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
			Int(number); Byte(1); Byte(16);
			UShort((ushort)message.Length); Bytes(Encoding.Unicode.GetBytes(message));
			BVarchar(server); Byte(0); Int(1);
		}

		public void ResultSet(List<ResultColumn> columns, List<object[]> rows)
		{
			Byte(0x81);
			UShort((ushort)columns.Count);
			foreach (var c in columns)
			{
				Int(0); UShort(0x0001);
				switch (c.Type)
				{
					case "int": Byte(0x26); Byte(4); break;
					case "bigint": Byte(0x26); Byte(8); break;
					case "smallint": Byte(0x26); Byte(2); break;
					case "tinyint": Byte(0x26); Byte(1); break;
					case "bit": Byte(0x68); Byte(1); break;
					case "float": Byte(0x6D); Byte(8); break;
					case "datetime": Byte(0x6F); Byte(8); break;
					case "decimal": Byte(0x6A); Byte(17); Byte(c.Precision); Byte(c.Scale); break;
					case "char": Byte(0xAF); UShort((ushort)c.Length); Bytes(Collation); break;
					// Any type not listed above is described as nvarchar and its value is sent as
					// text, where SQL Server would send the column's own type.
					default: Byte(0xE7); UShort(8000); Bytes(Collation); break;
				}
				BVarchar(c.Name ?? string.Empty);
			}
			foreach (var row in rows)
			{
				Byte(0xD1);
				for (int i = 0; i < columns.Count; i++) Value(columns[i], row[i]);
			}
		}

		void Value(ResultColumn c, object v)
		{
			bool isNull = v == null;
			switch (c.Type)
			{
				case "int": case "bigint": case "smallint": case "tinyint":
				{
					int size = c.Type == "int" ? 4 : c.Type == "bigint" ? 8 : c.Type == "smallint" ? 2 : 1;
					if (isNull) { Byte(0); return; }
					Byte((byte)size);
					Bytes(BitConverter.GetBytes(Convert.ToInt64(v)).AsSpan(0, size).ToArray());
					return;
				}
				case "bit":
					if (isNull) { Byte(0); return; }
					Byte(1); Byte((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); return;
				case "float":
					if (isNull) { Byte(0); return; }
					Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); return;
				case "datetime":
				{
					if (isNull) { Byte(0); return; }
					var d = v is DateTime dt ? dt : DateTime.Parse(Convert.ToString(v), System.Globalization.CultureInfo.InvariantCulture);
					var days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
					var ticks = (uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
					Byte(8); Int(days); Bytes(BitConverter.GetBytes(ticks)); return;
				}
				case "decimal":
				{
					if (isNull) { Byte(0); return; }
					decimal m = Math.Round(Convert.ToDecimal(v), c.Scale);
					var scaled = new System.Numerics.BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, c.Scale));
					var bytes = new byte[16];
					scaled.ToByteArray().AsSpan(0, Math.Min(16, scaled.GetByteCount())).CopyTo(bytes);
					Byte(17); Byte((byte)(m < 0 ? 0 : 1)); Bytes(bytes); return;
				}
				case "char":
				{
					if (isNull) { UShort(0xFFFF); return; }
					string s = Convert.ToString(v).PadRight(c.Length);
					UShort((ushort)s.Length); Bytes(Ansi.GetBytes(s)); return;
				}
				default:
				{
					if (isNull) { UShort(0xFFFF); return; }
					string s = v is double dbl ? dbl.ToString(System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
					if (s.Length > 4000) s = s.Substring(0, 4000);
					UShort((ushort)(s.Length * 2)); Bytes(Encoding.Unicode.GetBytes(s)); return;
				}
			}
		}
	}

	/// <summary>Reads the typed parameter values of an RPC call.</summary>
	sealed class TdsReader
	{
		readonly byte[] m_data;
		int m_at;

		public TdsReader(byte[] data, int at) { m_data = data; m_at = at; }
		public bool End => m_at >= m_data.Length;
		public byte Byte() => m_data[m_at++];
		public ushort UShort() { var v = BitConverter.ToUInt16(m_data, m_at); m_at += 2; return v; }
		public string Unicode(int chars) { var s = Encoding.Unicode.GetString(m_data, m_at, chars * 2); m_at += chars * 2; return s; }
		byte[] Take(int n) { var b = m_data.AsSpan(m_at, n).ToArray(); m_at += n; return b; }

		public object TypedValue()
		{
			byte type = Byte();
			switch (type)
			{
				case 0x26:   // INTN
				{
					Byte();
					int len = Byte();
					if (len == 0) return null;
					var b = Take(len);
					return len switch { 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
				}
				case 0x68:   // BITN
					Byte();
					return Byte() == 0 ? null : (object)(Byte() != 0);
				case 0x6D:   // FLTN
				{
					Byte();
					int len = Byte();
					if (len == 0) return null;
					var b = Take(len);
					return len == 4 ? (double)BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
				}
				case 0x6F:   // DATETIMN
				{
					Byte();
					int len = Byte();
					if (len == 0) return null;
					var b = Take(len);
					if (len == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2));
					return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
				}
				case 0x6A: case 0x6C:   // DECIMALN, NUMERICN
				{
					Byte(); Byte();
					byte scale = Byte();
					int len = Byte();
					if (len == 0) return null;
					var b = Take(len);
					var magnitude = new System.Numerics.BigInteger(b.AsSpan(1), isUnsigned: true);
					decimal m = (decimal)magnitude / (decimal)Math.Pow(10, scale);
					return b[0] == 0 ? -m : m;
				}
				case 0xE7: case 0xEF: case 0xA7: case 0xAF:   // NVARCHAR, NCHAR, VARCHAR, CHAR
				{
					ushort max = UShort();
					Take(5);
					bool unicode = type == 0xE7 || type == 0xEF;
					if (max == 0xFFFF) return Plp(unicode);
					ushort len = UShort();
					if (len == 0xFFFF) return null;
					var b = Take(len);
					return unicode ? Encoding.Unicode.GetString(b) : Ansi.GetString(b);
				}
				default:
					throw new SqlServerError(8016, $"The stand-in does not read parameters of TDS type 0x{type:X2}.");
			}
		}

		string Plp(bool unicode)
		{
			ulong total = BitConverter.ToUInt64(m_data, m_at);
			m_at += 8;
			if (total == ulong.MaxValue) return null;
			var body = new MemoryStream();
			while (true)
			{
				int chunk = BitConverter.ToInt32(m_data, m_at);
				m_at += 4;
				if (chunk == 0) break;
				body.Write(Take(chunk));
			}
			return unicode ? Encoding.Unicode.GetString(body.ToArray()) : Ansi.GetString(body.ToArray());
		}
	}
}
