/*
 * Holds the outcome of one data upload: a transfer code, an upload error code, an optional
 * exception and, when present, a service reply deserialized into UploadCompleteResult. Every
 * constructor chains to the three-argument one, and the read-only properties classify the outcome
 * for success, retry and state refresh.
 */
using System;
using Meldatec.MediaService;
using System.Xml;
using System.Xml.Serialization;

namespace Meldatec.Backend
{
	public class DataUploadResult
	{
		public readonly DataTransferCode Code;
		public readonly FileUploadError UploadCode;
		public readonly Exception Exception;
		public readonly XmlNode ResultNode;
		public readonly UploadCompleteResult UploadCompleteResult;
		
		public DataUploadResult( DataTransferCode code ) : this( code, FileUploadError.Success ) {}
		
		/// <summary>
		/// Edits the parent node's InnerXml, adding the service namespace to UploadCompleteResult
		/// so the namespaced serializer matches it, then reads the parent's first child; any
		/// failure leaves UploadCompleteResult null.
		/// </summary>
		public DataUploadResult( DataTransferCode code, XmlNode resultNode ) : this( code )
		{
			this.ResultNode = resultNode;
			if( resultNode != null )
			{
				try
				{
					var ser = new XmlSerializer( typeof( UploadCompleteResult ), "http://mediaservice.service.meldatec.com/" );
					var parentNode = resultNode.ParentNode;
					parentNode.InnerXml = parentNode.InnerXml.Replace( "<UploadCompleteResult", "<UploadCompleteResult xmlns=\"http://mediaservice.service.meldatec.com/\"" );
					using( var sr = new XmlNodeReader( parentNode.FirstChild ) )
						this.UploadCompleteResult = ser.Deserialize( sr ) as UploadCompleteResult;
				}
				catch {}
			}
		}
		
		/// <summary>
		/// An exception is always recorded as FileUploadError.GeneralError.
		/// </summary>
		public DataUploadResult( DataTransferCode code, Exception ex ) : this( code, FileUploadError.GeneralError, ex ) {}
		
		public DataUploadResult( DataTransferCode code, FileUploadError uploadCode ) : this( code, uploadCode, null ) {}
		
		public DataUploadResult( DataTransferCode code, FileUploadError uploadCode, Exception ex )
		{
			this.Code = code;
			this.UploadCode = uploadCode;
			this.Exception = ex;
		}
		
		public bool Successful => this.Code == DataTransferCode.Success;
		
		/// <summary>
		/// For example, UploadError with StateError returns true, while UploadError with
		/// GeneralError returns false.
		/// </summary>
		public bool CanRetry
		{
			get
			{
				switch( this.Code )
				{
				case DataTransferCode.Disconnected:
				case DataTransferCode.AccountError:
				case DataTransferCode.NetworkError:
					return true;
				case DataTransferCode.UploadError:
					switch( this.UploadCode )
					{
					case FileUploadError.StateError:
					case FileUploadError.ServiceUnavailable:
						return true;
					}
					return false;
				}
				return false;
			}
		}
		
		/// <summary>
		/// Covers exactly one of the retryable cases, UploadError with StateError.
		/// </summary>
		public bool NeedsStateUpdate => this.Code == DataTransferCode.UploadError && this.UploadCode == FileUploadError.StateError;
	}
}
