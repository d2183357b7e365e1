/*
 * Runs the photo actions for Dataverse records. Execute reads a command prefix from strParams,
 * deserializes the JSON after it, and sends it to a private helper. The helpers create, update or
 * delete photo records and attachments through an organization service built from the service
 * provider. Results are kept in the private fields and exposed through the [DataMember] getters,
 * and Execute returns ToJSONString() of that state. The "save" commands check the license first,
 * and GetPhotos is a separate entry point that reads photos back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Config;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;
using System.Drawing.Imaging;
using System.Drawing;

namespace TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Photo
{
	[DataContract]
	public class PhotoExtension : DrariVan
	{
		/// <summary>
		/// Execute fills these fields. A registration or size failure sets its flag instead of
		/// throwing, so the caller gets the outcome in the returned state.
		/// </summary>
		private PhotoRecord _savedPhoto;
		private bool _success = false;
		private bool _regError = false;
		private bool _sizeError = false;

		public PhotoExtension() : base() {}

		[DataMember]
		public bool Success
		{
			get { return _success; }
			// The setter is empty so the property can be a data member. Any value assigned to it
			// is discarded, and the same holds for the three properties below.
			set {}
		}

		[DataMember]
		public PhotoRecord SavedPhoto
		{
			get { return _savedPhoto; }
			set {}
		}

		[DataMember]
		public bool RegError
		{
			get { return _regError; }
			set {}
		}

		[DataMember]
		public bool SizeError
		{
			get { return _sizeError; }
			set {}
		}

		public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
		{
			// Each prefix is followed by one separator, so Substring skips the prefix length plus
			// one. For example, "delete" is 6 characters, so Substring(7) is used, and
			// "configwithmoneyrecord" is 21, so Substring(22). An unrecognised prefix falls
			// through to set _success and return the state without doing anything.
			if(strParams.StartsWith("save"))
			{
				try
				{
					// Only the save commands require registration. If the check throws, _regError
					// is set, _success stays false, and nothing is saved.
					LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo { EntityName = "pp1_powerphotoconfig", NameField = "name", ValueField = "pp1_value", NameFieldValue = "PowerPhoto_License_Key" }, "PowerPhoto", pvdr);
				}
				catch (Exception)
				{
					_regError = true;
					return ToJSONString();
				}

				// The longer "save..." prefixes are tested before "save"; each prefix is followed by one
				// separator character.
				if (strParams.StartsWith("saveuploadedphoto"))
				{
					SaveUploadedPhoto(pvdr, DeserializeRecord(strParams.Substring(18)));
				}
				else if (strParams.StartsWith("saveupdatedphotos"))
				{
					SaveUpdatedPhotos(pvdr, DeserializeRecords(strParams.Substring(18)));
				}
				else
				{
					SavePhoto savePhoto = DeserializeSavePhoto(strParams.Substring(5));
					// After a size error SavePhoto returns normally, so _success is still set to
					// true below. The caller must check SizeError.
					SavePhoto(pvdr, savePhoto.Record, savePhoto.Config);
				}
			}
			else if (strParams.StartsWith("delete"))
			{
				DeletePhoto(pvdr, new Guid(strParams.Substring(7)));
			}
			else if (strParams.StartsWith("configwithmoneyrecord"))
			{
				_success = true;

				try
				{
					// Unlike the other branches, the errors here come back as plain text (a
					// message or the exception text) instead of the JSON state.
					var conf = GetPhotoConfigWithMoneyRecord(pvdr, new Guid(strParams.Substring(22)));

					if (conf == null) { return "Could not retrieve configuration record"; }

					if (conf.Entities != null && conf.Entities.Count > 0)
					{
						var image = "";
		                var mimeType = "";
		                
		                if (conf.Entities[0].Attributes.ContainsKey(PhotoEntity.Body))
		                    image = conf.Entities[0].GetAttributeValue<string>(PhotoEntity.Body).ToString();

		                if (conf.Entities[0].Attributes.ContainsKey(PhotoEntity.MimeType))
		                    mimeType = conf.Entities[0].GetAttributeValue<string>(PhotoEntity.MimeType).ToString();
		             

		                var data = new List<PhotoRecord>();
		                // The attachment is wrapped as a photo with a fresh Id and DefaultImage
		                // true. Missing Body or MimeType attributes leave empty strings.
		                data.Add(new PhotoRecord { Id = Guid.NewGuid(), Image =image, MimeType = mimeType, DefaultImage = true });
		                _savedPhoto = data[0];
					}
                    else { return "MoneyPack not installed"; }
				}
				catch(Exception e)
				{
					return e.ToString();
				}
			}

			_success = true;
			return ToJSONString();
		}

		public List<PhotoRecord> GetPhotos(IServiceProvider pvdr, ConfigParams configParams, string options)
		{
			IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			// Passing null creates the service in the context of the system user, not the calling
			// user. Every helper below does the same.
			IOrganizationService orgSvc = serviceFactory.CreateOrganizationService(null);

			// The options come as "key=value&key=value". An entry without '=' makes kvp[1] throw,
			// and a repeated key makes ToDictionary throw.
			Dictionary<string, string> dicOptions = (from l in options.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries) select l.Split(new[] { '=' })).ToDictionary(kvp => kvp[0], kvp => kvp[1]);

			string guidParentCRMRecordId;
			string strParentCRMEntityName;
			string guidEntityId;

			bool blnFound = dicOptions.TryGetValue("parentid", out guidParentCRMRecordId);
			blnFound = dicOptions.TryGetValue("parentEntityName", out strParentCRMEntityName);
			// A missing key leaves its variable null, and that null is then used as the condition
			// value below.
			dicOptions.TryGetValue("entityId", out guidEntityId);

			QueryExpression query = new QueryExpression();
			query.EntityName = PhotoProperties.EntityName;
			query.ColumnSet = new ColumnSet(new[] { PhotoProperties.Default, PhotoProperties.Image, PhotoProperties.MimeType, PhotoProperties.PrimaryKey, PhotoProperties.ParentCRMRecordId, PhotoProperties.EntityId, PhotoProperties.Oid });
			query.NoLock = true;
			query.Orders.Add(new OrderExpression(PhotoEntity.CreatedOn, OrderType.Descending));

			// All conditions are ANDed: Oid must match parentid and ParentCRMRecordId must match
			// entityId. The OR filter accepts an EntityId equal to the parent entity name or
			// starting with name + Delimiter. For example, "account" matches both "account" and
			// "account" + Delimiter + "x".
			query.Criteria.AddCondition(new ConditionExpression { AttributeName = PhotoProperties.Oid, Operator = ConditionOperator.Equal, Values={guidParentCRMRecordId}});
			query.Criteria.AddCondition(new ConditionExpression { AttributeName = PhotoProperties.ParentCRMRecordId, Operator = ConditionOperator.Equal, Values = { guidEntityId } });
			FilterExpression entityFilter = query.Criteria.AddFilter(LogicalOperator.Or);
			entityFilter.AddCondition(new ConditionExpression { AttributeName = PhotoProperties.EntityId, Operator = ConditionOperator.Equal, Values = { strParentCRMEntityName } });
			entityFilter.AddCondition(new ConditionExpression { AttributeName = PhotoProperties.EntityId, Operator = ConditionOperator.Like, Values = { (strParentCRMEntityName + PhotoParameters.Delimiter + "%") } });

			EntityCollection entities = orgSvc.RetrieveMultiple(query);

			if (entities != null)
			{
				List<PhotoRecord> photoRecords = new List<PhotoRecord>();
				foreach (var entity in entities.Entities)
				{
					string img = "";

					if (configParams.DisplayOriginalFile)
					{
                        img = GetFile(orgSvc, entity.Id);
					}

                    // GetFile returns "" when there is no original attachment, so the stored
                    // (possibly resized) image is used instead.
                    if (img == "") { img = entity.GetAttributeValue<string>(PhotoProperties.Image); }

					photoRecords.Add(new PhotoRecord
						{
							Id = entity.Id, 
                            Image = img, 
                            MimeType = entity.GetAttributeValue<string>(PhotoProperties.MimeType), 
                            DefaultImage = entity.GetAttributeValue<bool>(PhotoProperties.Default)
						});
				}
				
				return photoRecords;
			}

			// The exception is reached only when RetrieveMultiple returns null.
			throw new Exception("Api.Actions.PowerPhotoGetPhotos failed. Output: ");
		}
		
		// Converts the json string 'Config' and 'Record' into objects
		private SavePhoto DeserializeSavePhoto(string json)
		{
			SavePhoto savePhoto = null;

			// The JSON is encoded as UTF-16 bytes. The data contract JSON reader detects this
			// encoding from the bytes. The same pattern is used in the two deserializers below.
			MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json));
			try
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SavePhoto));
				// "as" gives null if the result is not a SavePhoto.
				savePhoto = serializer.ReadObject(stream) as SavePhoto;
			}
			finally
			{
				if (stream != null) stream.Dispose();
			}

			return savePhoto;
		}

		private PhotoRecord DeserializeRecord(string json)
		{
			PhotoRecord record = null;

			MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json));
			try
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PhotoRecord));
				record = serializer.ReadObject(stream) as PhotoRecord;
			}
			finally
			{
				if (stream != null) stream.Dispose();
			}

			return record;
		}

		private List<PhotoRecord> DeserializeRecords(string json)
		{
			List<PhotoRecord> record = null;

			MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json));
			try
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<PhotoRecord>));
				// The JSON must be an array of records. SaveUpdatedPhotos iterates the result
				// directly.
				record = serializer.ReadObject(stream) as List<PhotoRecord>;
			}
			finally
			{
				if (stream != null) stream.Dispose();
			}

			return record;
		}

		// Executes the 'delete' option
		private void DeletePhoto(IServiceProvider pvdr, Guid recordId)
		{
			IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IOrganizationService orgSvc = serviceFactory.CreateOrganizationService(null);

			orgSvc.Delete(PhotoProperties.EntityName, recordId);
		}
		
		// Executes the 'save' option
		private void SavePhoto(IServiceProvider pvdr, PhotoRecord record, ConfigParams config)
		{
			IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IOrganizationService orgSvc = serviceFactory.CreateOrganizationService(null);
			
			_savedPhoto = new PhotoRecord();

			Entity _new = new Entity(PhotoProperties.EntityName);
			// New photos are never the default. Only SaveUpdatedPhotos changes this flag.
			_new[PhotoProperties.Default] = false;
			if (!config.ResizePhoto)
			{
				_new[PhotoProperties.Image] = record.Image;
			}
			else 
			{
				_new[PhotoProperties.Image] = ResizePhoto(orgSvc, record, config);
			}
			_new[PhotoProperties.MimeType] = record.MimeType;
			_new[PhotoProperties.Oid] = record.Oid;
			// record.Entity fills ParentCRMRecordId and record.WebResourceName fills EntityId.
			// These are the same attributes GetPhotos filters on.
			_new[PhotoProperties.ParentCRMRecordId] = record.Entity;
			_new[PhotoProperties.EntityId] = record.WebResourceName;
			
			Guid savedPhotoRecordId;
			try { savedPhotoRecordId = orgSvc.Create(_new); }
			catch (Exception ex)
			{
                // If the create fails and the stored image string is longer than 1048576
                // characters, the failure is treated as a size error. _savedPhoto is left as an
                // empty record and no attachment is written. Any other failure is rethrown.
                if (_new.GetAttributeValue<string>(PhotoProperties.Image).Length > 1048576)
				{
                    _sizeError = true;
					return;
				}
				else
				{
					throw ex;
				}
			}
			// The original is attached only after the create succeeds, because the attachment
			// needs the new record's id.
			if (config.SaveOriginalFile) SaveFile(orgSvc, record, savedPhotoRecordId);
			_savedPhoto.Id = savedPhotoRecordId;
			_savedPhoto.MimeType = record.MimeType;
			// The original is returned only when it is both saved and displayed. Otherwise the
			// caller gets the stored image, which may be the resized one.
			if (config.DisplayOriginalFile && config.SaveOriginalFile) _savedPhoto.Image = record.Image;
			else _savedPhoto.Image = _new.GetAttributeValue<string>(PhotoProperties.Image);
		}

		private string ResizePhoto(IOrganizationService orgSvc, PhotoRecord record, ConfigParams config)
		{
			byte[] imageBytes = Convert.FromBase64String(record.Image);
			MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
			ms.Write(imageBytes, 0, imageBytes.Length);
			// The tag checked next is the EXIF orientation tag. Type 3 with length 2 is a single
			// 16-bit value. The values 1 to 8 are mapped to RotateFlip operations before measuring
			// the size.
			Image _image = Image.FromStream(ms, true);
			
			//check for orientation
			if (_image.PropertyIdList.Contains(0x0112))
			{
				var orientation = _image.GetPropertyItem(0x0112);
				if (orientation.Type == 3 && orientation.Len == 2)
				{
					var type = BitConverter.ToUInt16(_image.GetPropertyItem(0x0112).Value, 0);
					switch (type)
					{
						case 1:
							_image.RotateFlip(RotateFlipType.RotateNoneFlipNone);
							break;
						case 2:
							_image.RotateFlip(RotateFlipType.RotateNoneFlipX);
							break;
						case 3:
							_image.RotateFlip(RotateFlipType.Rotate180FlipNone);
							break;
						case 4:
							_image.RotateFlip(RotateFlipType.Rotate180FlipX);
							break;
						case 5:
							_image.RotateFlip(RotateFlipType.Rotate90FlipX);
							break;
						case 6:
							_image.RotateFlip(RotateFlipType.Rotate90FlipNone);
							break;
						case 7:
							_image.RotateFlip(RotateFlipType.Rotate270FlipX);
							break;
						case 8:
							_image.RotateFlip(RotateFlipType.Rotate270FlipNone);
							break;
					}
				}
			}
			
			//image is smaller than config
			if (_image.Width <= config.ResizeWidth && _image.Height <= config.ResizeHeight) return record.Image;

			Size size = new Size();
			if (_image.Width <= config.ResizeWidth && _image.Height > config.ResizeHeight)
			{
				// Only the height is too large, so the width is scaled by the same factor. Config
				// 800x600 with a 400x1200 image gives 600*400/1200 = 200, so the result is
				// 200x600.
				size.Width = config.ResizeHeight * _image.Width / _image.Height;
				size.Height = config.ResizeHeight;
			}
			else if (_image.Width > config.ResizeWidth && _image.Height <= config.ResizeHeight)
			{
				size.Width = config.ResizeWidth;
				// Only the width is too large. A 1000x500 image with config 800x600 gives
				// 800*500/1000 = 400, so the result is 800x400.
				size.Height = config.ResizeWidth * _image.Height / _image.Width;
			}
			else
			{
				// Both sides are too large, so the height is fitted first and then the width if it
				// still exceeds the limit. A 2000x1000 image with config 800x600 gives a width of
				// 1200, which is over 800, so the result becomes 800x400. Integer division
				// truncates.
				size.Width = config.ResizeHeight * _image.Width / _image.Height;
				size.Height = config.ResizeHeight;

				if (size.Width > config.ResizeWidth)
				{
					size.Width = config.ResizeWidth;
					size.Height = config.ResizeWidth * _image.Height / _image.Width;
				}
			}

			var result = new Bitmap(_image, size);

			// Convert Image back into Base64 string
			MemoryStream target = new MemoryStream();
			// The output format follows the declared MIME type. A type not listed here throws.
			if (record.MimeType == PhotoParameters.ContentTypeJpegJpg ||
			    record.MimeType == PhotoParameters.ContentTypeJpeg)
			{
				result.Save(target, ImageFormat.Jpeg);
			}
			else if (record.MimeType == PhotoParameters.ContentTypePng)
			{
				result.Save(target, ImageFormat.Png);
			}
			else if (record.MimeType == PhotoParameters.ContentTypeGif)
			{
				result.Save(target, ImageFormat.Gif);
			}
			else if (record.MimeType == PhotoParameters.ContentTypeBmp)
			{
				result.Save(target, ImageFormat.Bmp);
			}
			else
			{
				throw new Exception("Unknown Signature");
			}

			byte[] byteImage = target.ToArray();
			return Convert.ToBase64String(byteImage);
			
		}
		
		// Executes the 'saveuploadedphoto' option
		private void SaveUploadedPhoto(IServiceProvider pvdr, PhotoRecord record)
		{
			IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IOrganizationService orgSvc = serviceFactory.CreateOrganizationService(null);
			
			Entity _entity = new Entity(record.Entity);
			_entity.Id = record.Id;
			// Everything up to the first comma, such as a data-URL header, is removed before
			// decoding. With no comma, IndexOf gives -1 and the whole string is decoded.
			_entity["entityimage"] = Convert.FromBase64String(record.Image.Substring(record.Image.IndexOf(",") + 1));
			
			try { orgSvc.Update(_entity); }
			catch (FaultException)
			{
				throw new Exception("The record image could not be updated.");
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		
		// Stores the original file as an attachment of the photo record
		private void SaveFile(IOrganizationService orgSvc, PhotoRecord record, Guid parentId)
		{
			Entity _image = new Entity(PhotoEntity.EntityName);
			
			// The attachment is linked to the photo record through RegardingObjectId. GetFile
			// finds it later by the same link.
			_image[PhotoEntity.RegardingObjectId] = new EntityReference(PhotoProperties.EntityName, parentId);
			_image[PhotoEntity.Body] = record.Image;
			_image[PhotoEntity.FileName] = record.FileName;
			_image[PhotoEntity.MimeType] = record.MimeType;
			// The file name is used as both FileName and Subject.
			_image[PhotoEntity.Subject] = record.FileName;
			
			//returns the GUID of the new record
			Guid id = orgSvc.Create(_image);
		}

		// Returns the original file attached to the photo record
		private string GetFile(IOrganizationService orgSvc, Guid parentId)
		{
			QueryExpression query = new QueryExpression();
			query.EntityName = PhotoEntity.EntityName;
			query.ColumnSet = new ColumnSet(new[] { PhotoEntity.IsDocument, PhotoEntity.Body });

			query.Criteria.AddCondition(new ConditionExpression { AttributeName = PhotoEntity.RegardingObjectId, Operator = ConditionOperator.Equal, Values = { parentId } });
			query.Orders.Add(new OrderExpression(PhotoEntity.CreatedOn, OrderType.Descending));

			EntityCollection entities = orgSvc.RetrieveMultiple(query);

			if (entities != null && entities.Entities.Count > 0)
			{
				// Results are newest first, so the most recent document attachment wins.
				// GetAttributeValue<bool> gives false for a missing IsDocument, so those entries
				// are skipped.
				foreach (var entity in entities.Entities)
				{
					if (!entity.GetAttributeValue<bool>(PhotoEntity.IsDocument)) continue;

					return entity.GetAttributeValue<string>(PhotoEntity.Body);
				}
			}

			// "" means no original was found, and GetPhotos checks for this value.
			return "";
		}

		// Executes the 'saveupdatedphotos' option
		private void SaveUpdatedPhotos(IServiceProvider pvdr, List<PhotoRecord> records)
		{
			IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IOrganizationService orgSvc = serviceFactory.CreateOrganizationService(null);
			
			// Each record is a separate Update that sets only the default flag. If one fails, the
			// earlier updates stay applied.
			foreach (var record in records)
			{
				Entity _entity = new Entity(PhotoProperties.EntityName);
				_entity.Id = record.Id;
				_entity[PhotoProperties.Default] = record.DefaultImage;
				
				orgSvc.Update(_entity);
			}
		}
		
		private EntityCollection GetPhotoConfigWithMoneyRecord(IServiceProvider pvdr, Guid configRecordId)
		{
			try
			{
				IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
				IOrganizationService orgSvc = serviceFactory.CreateOrganizationService(null);
				
				QueryExpression query = new QueryExpression();
				query.EntityName = PhotoEntity.EntityName;
				query.ColumnSet = new ColumnSet (new[] {PhotoEntity.IsDocument, PhotoEntity.Body, PhotoEntity.MimeType});
				// This finds the attachments linked to the given config record, newest first.
				// Execute reads Body and MimeType from the first one.
				query.Criteria.AddCondition(new ConditionExpression { AttributeName = PhotoEntity.RegardingObjectId, Operator = ConditionOperator.Equal, Values = { configRecordId } });
				query.Orders.Add(new OrderExpression(PhotoEntity.CreatedOn, OrderType.Descending));
				
				EntityCollection entities = orgSvc.RetrieveMultiple(query);
				
				if (entities != null && entities.Entities.Count > 0)
				{
					return entities;
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

			// Returns null both when RetrieveMultiple returns null and when there are no
			// attachments. Execute reports null as a retrieval failure.
			return null;
		}
	}
}
