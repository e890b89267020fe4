/*
 * Exceptions here carry a DBUtilityErrorType next to the usual message and inner exception, and
 * that type becomes the process exit status. Constructors that take no error type use
 * GeneralError. Serialization writes the type under the key "errorType" and the protected
 * constructor reads it back, so both must use the same key.
 */
using System;
using System.Runtime.Serialization;

namespace DBUtility.Exception
{
  /**
   * DBUtility exception superclass, to be overloaded by all exceptions raised in DBUtility.
   * 
   * <seealso cref="DBUtilityErrorType"/>
   */
  [Serializable]
  public class DBUtilityException : System.Exception
  {
    /// <summary>
    /// The initializer is the only thing that sets the type for the parameterless constructor.
    /// </summary>
    private DBUtilityErrorType errorType = DBUtilityErrorType.GeneralError;

    public DBUtilityException()
    {
    }

    public DBUtilityException( string pMessage )
      : base( pMessage )
    {
      errorType = DBUtilityErrorType.GeneralError;
    }

    public DBUtilityException( string pMessage, System.Exception pException )
      : base( pMessage, pException )
    {
      errorType = DBUtilityErrorType.GeneralError;
    }

    public DBUtilityException( DBUtilityErrorType pErrorType, string pMessage )
      : base( pMessage )
    {
      errorType = pErrorType;
    }

    public DBUtilityException( DBUtilityErrorType pErrorType, string pMessage, System.Exception pException )
      : base( pMessage, pException )
    {
      errorType = pErrorType;
    }

    protected DBUtilityException( SerializationInfo pInfo, StreamingContext pContext )
      : base( pInfo, pContext )
    {
      if ( pInfo != null )
      {
        // This must match the key and type written in GetObjectData, or deserialization will
        // throw.
        errorType = ( DBUtilityErrorType )pInfo.GetValue( "errorType", typeof( DBUtilityErrorType ) );
      }
    }

    public DBUtilityErrorType ErrorType
    {
        get { return errorType; }
    }

    public override void GetObjectData( SerializationInfo info, StreamingContext context )
    {
      base.GetObjectData( info, context );
      if ( info != null )
      {
        // Guarded because GetObjectData can be called with a null info.
        info.AddValue( "errorType", errorType, errorType.GetType() );
      }
    }
  } // DBUtilityException
}
