using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace MIVEVIA.Core
{
	/// <summary>Provides methods for serializing and deserializing objects.</summary>
	public class SerializeHelper
	{
		/// <summary>
		/// Serializes an object.
		/// </summary>
		/// <param name="obj">The object to serialize</param>
		/// <returns>The serialized object</returns>
		public static byte[] SerializeObject( object obj )
		{
			if ( obj is IOptimizedSerialize )
			{
				return ( (IOptimizedSerialize)obj ).OptimisedSerialize();
			}
			else
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter serMsg	= new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				serMsg.AssemblyFormat													= System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
				serMsg.TypeFormat														= System.Runtime.Serialization.Formatters.FormatterTypeStyle.TypesWhenNeeded;
				System.IO.MemoryStream messageStream									= new System.IO.MemoryStream();
				serMsg.Serialize( messageStream, obj );
				return messageStream.ToArray();
			}
		}

		/// <summary>
		/// Deserializes an object. IOptimizedSerialize objects are instantiated using their default constructor
		/// and then call their OptimisedDeSerialize() method. All others are genericaly deserialised.
		/// </summary>
		/// <param name="ser">The serialized form of the object</param>
		/// <param name="type">The type of the object for optimized deserializiation</param>
		/// <returns>An instance of the original object</returns>
		public static object DeSerializeObject( byte[] ser, System.Type type )
		{
			if ( type.GetInterface("IOptimizedSerialize") != null )
			{
				object o = type.GetConstructor(new Type[0]).Invoke( new object[0] );
				if ( ( (IOptimizedSerialize)o ).OptimisedDeSerialize( ser ) == true )
					return o;
				else
					throw new System.Runtime.Serialization.SerializationException("Optimized Deserialize failure");
			}
			else
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter deMsg	= new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				deMsg.AssemblyFormat													= System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
				deMsg.TypeFormat														= System.Runtime.Serialization.Formatters.FormatterTypeStyle.TypesWhenNeeded;
				System.IO.MemoryStream messageStream									= new System.IO.MemoryStream( ser );
				return deMsg.Deserialize( messageStream );
			}
		}

		/// <summary>
		/// Deserializes an object from a stream. Optimized only if you specify the max length of data
		/// (you can get this from the message.Metadata.Length property)
		/// </summary>
		/// <param name="ser">The Stream</param>
		/// <param name="type">The type of object to read from the stream</param>
		/// <param name="maxlen">Maxiumum length for optimized read</param>
		/// <returns>An object</returns>
		public static object DeSerializeObject( System.IO.Stream ser, System.Type type, int maxlen )
		{
			if ( type.GetInterface("IOptimizedSerialize") != null )
			{
				byte[] arr = new byte[ maxlen ];
				int got = 0, n;
				while ( got < maxlen && ( n = ser.Read( arr, got, maxlen - got ) ) > 0 ) got += n;
				return DeSerializeObject( arr, type );
			}
			else
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter deMsg	= new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				deMsg.AssemblyFormat													= System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
				deMsg.TypeFormat														= System.Runtime.Serialization.Formatters.FormatterTypeStyle.TypesWhenNeeded;
				return deMsg.Deserialize( ser );
			}
		}

		/// <summary>
		/// Serialise a string.
		/// </summary>
		/// <param name="array">The byte array to serialise the string into.</param>
		/// <param name="p">The pointer into the array at which to serialise the string.</param>
		/// <param name="p0">The position of the start of the array</param>
		/// <param name="s">The string to serialise.</param>
		unsafe public static void SerializeString( byte[] array, ref byte*p, byte* p0, string s )
		{
			if ( s == null || s.Length == 0 )
			{
				*((int*)p) = 0;
				p += 4;
			}
			else
			{
				*((int*)p) = s.Length;
				p += 4;
				Array.Copy( System.Text.Encoding.ASCII.GetBytes( s ), 0, array, ( p - p0 ), s.Length );
				p+= s.Length;
			}
		}

		/// <summary>
		/// DeSerialize a string
		/// </summary>
		/// <param name="array">The serialized string</param>
		/// <param name="p">The postion int the array</param>
		/// <param name="p0">The posiion fo the start of the array</param>
		/// <returns>The string that was in the array</returns>
		unsafe public static string DeSerializeString( byte[] array, ref byte*p, byte* p0 )
		{
			int len = *((int*)p);
			p += 4;
			if ( len == 0 ) return "";
			else
			{
				string s = System.Text.Encoding.ASCII.GetString(array, (int)( p-p0 ), len );
				p += len;
				return s;
			}
		}

		/// <summary>
		/// Serialse an integer
		/// </summary>
		/// <param name="array">The array to add it to</param>
		/// <param name="p">The position in the array</param>
		/// <param name="p0">The position of the start of the array</param>
		/// <param name="i">the integer to serialise</param>
		unsafe public static void SerializeInt( byte[] array, ref byte*p, byte* p0, int i )
		{
			*((int*)p) = i;
			p += 4;
		}

		/// <summary>
		/// Serialse a time
		/// </summary>
		/// <param name="array">The array to add it to</param>
		/// <param name="p">The position in the array</param>
		/// <param name="p0">The position of the start of the array</param>
		/// <param name="d">the time to serialise</param>
		unsafe public static void SerializeTime( byte[] array, ref byte*p, byte* p0, System.DateTime d )
		{
			*((DateTime*)p) = d;
			p += sizeof( System.DateTime );
		}

		/// <summary>
		/// DeSerialize an integer
		/// </summary>
		/// <param name="array">The serialized array</param>
		/// <param name="p">The postion int the array</param>
		/// <param name="p0">The posiion fo the start of the array</param>
		/// <returns>The the integer in the array</returns>
		unsafe public static int DeSerializeInt( byte[] array, ref byte*p, byte* p0 )
		{
			int i = *((int*)p);
			p += 4;
			return i;
		}

		/// <summary>
		/// DeSerialize a time
		/// </summary>
		/// <param name="array">The serialized array</param>
		/// <param name="p">The postion int the array</param>
		/// <param name="p0">The posiion fo the start of the array</param>
		/// <returns>The the time in the array</returns>
		unsafe public static System.DateTime DeSerializeTime( byte[] array, ref byte*p, byte* p0 )
		{
			System.DateTime d = *((DateTime*)p);
			p += sizeof( System.DateTime );
			return d;
		}
	}

	/// <summary>
	/// Provides a clean way to store object properties.
	/// </summary>
	[Serializable]
	public class SSReadOnlyPropertySet : System.Collections.IEnumerator, IOptimizedSerialize
	{
		private int m_nIndex = -1;

 		/// @brief Holder for property key/value pairs

		protected Hashtable	m_HashTable	= new Hashtable();

		/// <summary>
		/// Creates a new property set.
		/// </summary>
		public SSReadOnlyPropertySet()
		{
		}

		/// <summary>
		/// Fills the property set with values from a serialized property set string.
		/// </summary>
		/// <param name="Serialised">The serialized property set string to incor</param>
		public void InitFromStringHelper( string Serialised )
		{
			m_HashTable.Clear();
			// Serialization process:
			//	property_name=property_value;
			// for datetime type property_value is of the format:
			//	#yyymmddhhmmssfff
			// All other properties are turned into a string and represented ass such.
			char[] ca	= Serialised.ToCharArray();
			System.Text.StringBuilder propName = new System.Text.StringBuilder( 32 ), propValue = new System.Text.StringBuilder( 256 );
			bool bName = true;
			int nDepth = 0;
			char last = 'a';
			for ( int i = 0; i < ca.Length; i++ )
			{
				char c = ca[i];
				if ( bName && c == '=' )
				{
					bName = false;
					nDepth = 0;
				}
				else if ( c == '<' && i + 2 < ca.Length && ca[i+1] == ':' && ca[i+2] == '<' )
				{
					// PUSH
					if ( nDepth++ != 0 ) propValue.Append( "<:<" );
					i += 2;
				}
				else if ( bName )
				{
					propName.Append( c );
				}
				else if ( c == '>' && nDepth != 0 && i + 2 < ca.Length && ca[i+1] == ':' && ca[i+2] == '>' )
				{

					if ( ( --nDepth ) == 0 )
					{
						// Paired >:> add
						SetProperty( propName.ToString(), propValue.ToString() );
						bName = true;
						propName	= new System.Text.StringBuilder();
						propValue	= new System.Text.StringBuilder();
						if ( i + 3 < ca.Length && ca[i+3] == ';' ) i++;
					}
					else propValue.Append( ">:>" );
					i += 2;
				}
				else if ( ( nDepth == 0 && c == ';' ) || i == ca.Length -1 )
				{
					if ( c != ';' ) propValue.Append( c );

					// End of name value pair
					if ( propName.Length != 0 )
					{
						string sVal = propValue.ToString();
						bool bAdded = false;
						if ( sVal.Length == 20 && last == '#' )
						{
							string s = sVal.Substring( 0, 1 );
							if ( s == "#" )
							{
								int year, month, day, hour, minute, second, millisecond;
								year = Convert.ToInt32( propValue.ToString().Substring( 1, 4 ) );
								month = Convert.ToInt32( propValue.ToString().Substring( 5, 2 ) );
								day = Convert.ToInt32( propValue.ToString().Substring( 7, 2 ) );
								hour = Convert.ToInt32( propValue.ToString().Substring( 9, 2 ) );
								minute = Convert.ToInt32( propValue.ToString().Substring( 11, 2 ) );
								second = Convert.ToInt32( propValue.ToString().Substring( 13, 2 ) );
								millisecond = Convert.ToInt32( propValue.ToString().Substring( 15, 4 ) );
								SetProperty( propName.ToString(), new DateTime( year, month, day, hour, minute, second, millisecond ) );
								bAdded = true;
							}
						}
						if ( !bAdded ) SetProperty( propName.ToString(), sVal );
						propName	= new System.Text.StringBuilder();
						propValue	= new System.Text.StringBuilder();
					}
					bName = true;
				}
				else
				{
					propValue.Append( c );
				}
				last = c;
			}
			if ( propName.Length != 0 )
			{
				SetProperty( propName.ToString(), propValue.ToString() );
			}
		}

		/// @brief Returns the Current item for the property set
		/// @return The current item
		public object Current
		{
			get
			{
				string [] names = GetPropertyNames();
				if ( m_nIndex >= 0 && m_nIndex < names.Length )
				{
					return names[ m_nIndex ];
				}
				return null;
			}
		}
		
		/// @brief Positions the cursor at the start (used for IEnumuerable)
		public void Reset()
		{
			m_nIndex = -1;
		}

		/// @brief Used with IEnumerable to move to the next item
		/// @return Whether there was a next item
		public bool MoveNext()
		{
			string [] names = GetPropertyNames();
			if ( ++m_nIndex < names.Length ) return true;
			return false;
		}

		/// @brief Returns the set of properties in serialised formed
		/// @return The set of properties
		public string AsString
		{
			get
			{
				return GetAsStringHelper();
			}
		}

		public override string ToString()
		{
			return GetAsStringHelper();
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public object GetProperty( string name )
		{
			try
			{
				return m_HashTable[ name.ToUpper() ];
			}
			catch
			{
				return null;
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public string [] GetPropertyNames()
		{
			string [] Names = new string[ m_HashTable.Count ];
			int i = 0;
			foreach(object key in m_HashTable.Keys)
			{
				Names[ i++ ] = key.ToString();
			}
			return Names;
		}

		/// <summary>
		/// Returns the serialized form of the current ss property set.
		/// </summary>
		/// <returns>The serialized form of the properties in the set.</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private string GetAsStringHelper()
		{
			string [] names = GetPropertyNames();
			System.Text.StringBuilder str = new System.Text.StringBuilder( names.Length * 50 );
			for (int i = 0 ; i < names.Length; i ++ )
			{
				str.Append( names[ i ] );
				str.Append( "=" );
				object p = GetProperty( names[ i ] );
				if ( p == null )
				{
					// Leave it
				}
				else if ( p is DateTime )
				{
					DateTime d = (DateTime)p;
					str.AppendFormat( "#{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D4}#", 
						d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond );
				}
				else
				{
					string sValue = p.ToString();
					if ( sValue.IndexOf(";") >= 0 )
					{
						str.Append( "<:<" );
						str.Append( sValue );
						str.Append( ">:>" );
					}
					else
					{
						str.Append( sValue );
					}
					
				}
				str.Append( ";" );
			}
			return str.ToString();
		}

		/// <summary>Sets an integer property</summary>
		/// <param name="name">The name of the integer property to set</param>
		/// <param name="val">The property value</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ReadOnlySetIntegerProperty( string name, int val )
		{
			SetProperty( name, val );
		}

		/// <summary>
		/// Sets a generic property, for internal usage only.
		/// </summary>
		/// <param name="name">The name of the property being stored</param>
		/// <param name="val">The value of the property being stored</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected void SetProperty( string name, object val )
		{
			m_HashTable[ name.ToUpper() ] = val;
		}

		/// <summary>
		/// Returns a string proprty.
		/// </summary>
		/// @param Name Name of the property to get the value for (case insensitive)
		/// @return The property value, or an empty string if not present
		public string GetStringProperty( string Name )
		{
			object o = GetProperty( Name );
			if ( o == null ) return "";
			return o.ToString();
		}

		public int GetIntegerProperty( string Name )
		{
			object o = GetProperty( Name );
			if ( o == null ) return 0;
			return Convert.ToInt32( o );
		}

		public int GetIntegerProperty( string Name, int default_val )
		{
			object o = GetProperty( Name );
			if ( o == null ) return default_val;
			return Convert.ToInt32( o );
		}

		public long GetLongProperty( string Name )
		{
			object o = GetProperty( Name );
			if ( o == null ) return 0;
			return Convert.ToInt64( o );
		}

		public double GetFloatProperty( string Name )
		{
			object o = GetProperty( Name );
			if ( o == null ) return 0;
			return Convert.ToDouble( o );
		}

		public DateTime GetDateProperty( string Name )
		{
			object o = GetProperty( Name );
			if ( o == null ) return DateTime.MinValue;
			return Convert.ToDateTime( o );
		}

		public bool GetBoolProperty( string Name )
		{
			object o = GetProperty( Name );
			if ( o == null ) return false;
			return Convert.ToBoolean( o );
		}

		/// <summary>Deletes a property from the set.</summary>
		/// <param name="name">The name of the property to delete</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void DeleteProperty( string name )
		{
			m_HashTable.Remove( name.ToUpper() );
		}

		/// <summary>Method to serialize the object</summary>
		/// <returns>Array represeting the object</returns>
		public byte [] OptimisedSerialize()
		{
			return System.Text.Encoding.ASCII.GetBytes( GetAsStringHelper() );
		}

		/// <summary>Method to deserialize the object</summary>
		/// <param name="ser">Serialized array sent over the wire</param>
		public bool OptimisedDeSerialize( byte [] ser )
		{
			InitFromStringHelper( System.Text.Encoding.ASCII.GetString( ser ) );
			return true;
		}
	}

	/// <summary>
	/// Provides a clean way to store object properties.
	/// </summary>
	[Serializable]
	public class SSPropertySet : SSReadOnlyPropertySet, IOptimizedSerialize
	{
		/// <summary>
		/// Creates a new property set.
		/// </summary>
		public SSPropertySet()
		{
		}

		/// <summary>
		/// Creates a new property set using the SSPropertySet in the parameter, or enumerating the values
		/// of a SSReadOnlyPropertySet.
		/// </summary>
		/// <param name="Source">The property set to copy (may be null)</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public SSPropertySet( SSReadOnlyPropertySet Source )
		{
			if ( Source != null )
			{
				if ( Source is SSPropertySet )
				{
					m_HashTable = (Hashtable)((SSPropertySet)Source).m_HashTable.Clone();
				}
				else
				{
					string [] names = Source.GetPropertyNames();
					for ( int i = 0; i < names.Length; i ++ )
					{
						SetProperty( names[ i ], Source.GetProperty( names[ i ] ) );
					}
				}
			}
		}

		/// <summary>
		/// Creates a new property set using the SSPropertySet in the parameter, or enumerating the values
		/// of a SSReadOnlyPropertySet.
		/// </summary>
		/// <param name="Source1">First property set to copy from. May not be NULL</param>
		/// <param name="Source2">Second property set to copy from. May not be NULL</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public SSPropertySet( SSReadOnlyPropertySet Source1, SSReadOnlyPropertySet Source2 )
		{
			if ( Source1 is SSPropertySet )
			{
				m_HashTable = (Hashtable)((SSPropertySet)Source1).m_HashTable.Clone();
				{
					string [] names = Source2.GetPropertyNames();
					for ( int i = 0; i < names.Length; i ++ )
					{
						SetProperty( names[ i ], Source2.GetProperty( names[ i ] ) );
					}
				}
			}
			else
			{
				{
					string [] names = Source1.GetPropertyNames();
					for ( int i = 0; i < names.Length; i ++ )
					{
						SetProperty( names[ i ], Source1.GetProperty( names[ i ] ) );
					}
				}
				{
					string [] names = Source2.GetPropertyNames();
					for ( int i = 0; i < names.Length; i ++ )
					{
						SetProperty( names[ i ], Source2.GetProperty( names[ i ] ) );
					}
				}
			}
		}

		/// <summary>
		/// Fills the property set with values from a serialized property set string.
		/// </summary>
		/// <param name="Serialised">The serialized property set string to incor</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public SSPropertySet( string Serialised )
		{
			InitFromStringHelper( Serialised );
		}

		/// <summary>
		/// Adds a string property.
		/// </summary>
		/// <param name="Name">Name of the property to set the value for (case insensitive).</param>
		/// <param name="Value">The property value.</param>
		public void SetStringProperty( string Name, string Value )
		{
			SetProperty( Name, Value );
		}

		public void SetIntegerProperty( string Name, long Value )
		{
			SetProperty( Name, Value );
		}

		public void SetLongProperty( string Name, long Value )
		{
			SetProperty( Name, Value );
		}

		public void SetFloatProperty( string Name, double Value )
		{
			SetProperty( Name, Value );
		}

		public void SetDateProperty( string Name, DateTime Value )
		{
			SetProperty( Name, Value );
		}

		public void SetBoolProperty( string Name, bool Value )
		{
			SetProperty( Name, Value );
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		new public void SetProperty( string name, object val )
		{
			base.SetProperty( name, val );
		}

		/// <summary>
		/// Union's two hash tables (the other wins). Used when applying target properties onto 
		/// source properties
		/// </summary>
		/// <param name="other">The set of properties to overwrite with.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Union( SSPropertySet other )
		{
			string [] names = other.GetPropertyNames();
			for ( int i = 0; i < names.Length; i ++ )
			{
				SetProperty( names[ i ], other.GetProperty( names[ i ] ) );
			}
		}
	}
}
