/*
 * Deep-copies a serializable object by writing it with BinaryFormatter into a memory stream and
 * reading a new instance back out.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine.Rendering;

namespace CdgLib
{
    public class Extension
    {
        public static T Clone<T>( T source )
        {
            // The check uses the static type T, so an instance of a serializable subclass passed
            // as a non-serializable T is still rejected.
            if ( !typeof( T ).IsSerializable )
            {
                throw new ArgumentException( "The type must be serializable.", "source" );
            }
        
            // Don't serialize a null object, simply return the default for that object
            if ( object.ReferenceEquals( source, null ) )
            {
                return default( T );
            }
        
            IFormatter formatter = new BinaryFormatter( );
            Stream stream = new MemoryStream( );
            using ( stream )
            {
                formatter.Serialize( stream, source );
                stream.Seek( 0, SeekOrigin.Begin );
                return ( T )formatter.Deserialize( stream );
            }
        }
    }
}
