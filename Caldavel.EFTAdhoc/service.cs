using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Linq.Expressions;
using System.ServiceModel.Web;
using System.Web.Security;
using System.Reflection;


using CaldaVel.EFTAdhoc.Services;


[ServiceContract(Namespace = "JsonSATBasic", Name = "SATBasic")]
public interface ISATBasic
{
    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    Boolean ReportProblem(string data);


    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    String GenerateUsername();

    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    [System.Security.Permissions.PrincipalPermission(System.Security.Permissions.SecurityAction.Demand,
                                                 Authenticated = true)]
    String GeneratePassword(String username);


    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    Boolean CreateAccount(String TemporaryUserName, String TemporaryPassword);


    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    Boolean FinishAccount(String TemporaryUserName, String TemporaryPassword, String FullName, String Description, String Phone, String Fax, String Email, String Custom1, String Custom2, String Custom3, String Comments, Boolean AllowUploads, String From, String To, String Cc, String Bcc, String Subject, String Body, String arTemporaryUploadedFiles);

    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    Boolean SendEmailNotifications(String TemporaryUserName, String TemporaryPassword, String To, String From, String Cc, String Bcc, String Subject, String Body, Boolean AllowUploads, Boolean SendMeCopy, String arTemporaryUploadedFiles);

    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    Boolean PrepareAccountforTempUpload(String TemporaryUserName);


    // Additional Methods SAT


    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    Boolean isValidEmailDomain(String email);



    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    Boolean isValidEmailAddress(String email);

    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    String[] GetDisplayEmail(String id, String email);

}



   

/// <remarks>
/// Description: JSON web service for the temporary account operations.
/// </remarks>
public class SATBasic : ISATBasic
{
    /// <remarks>
    /// Method Name: ReportProblem
    /// Description: This method reports a problem.
    /// </remarks>
    /// <param name="data">string that describes the problem.</param>
    /// <returns>Boolean result of the report.</returns>
    public Boolean ReportProblem(string data)
    {
        return CaldaVel.EFTAdhoc.Services.EFTAdhoc.ReportProblem(data);
    }

    /// <remarks>
    /// Method Name: GenerateUsername
    /// Description: This method provides a random username.
    /// Dependencies: N/A           
    /// </remarks>
    /// <returns>A String.</returns>
    public String GenerateUsername()
    {
        return CaldaVel.EFTAdhoc.Services.EFTAdhoc.GenerateTemporaryAccount();
    }

    /// <remarks>
    /// Method Name: GeneratePassword
    /// Description: This method provides a random password.
    /// Dependencies: N/A           
    /// </remarks>
    /// <returns>A string.</returns>
    public String GeneratePassword(string username)
    {
        // The contract's PrincipalPermission attribute is not enforced on an interface method.
        new System.Security.Permissions.PrincipalPermission(null, null, true).Demand();
        return CaldaVel.EFTAdhoc.Services.EFTAdhoc.GeneratePassword(username);
    }

    /// <remarks>
    /// Method Name: CreateAccount
    /// Description: This method creates the temporary account.
    /// Dependencies: N/A
    /// Origins: none
    /// </remarks>
    /// <param name="TemporaryUserName">string that describes the Temporary account to login on the external site.</param>
    /// <param name="TemporaryPassword">string that describes the Temporary Password to login on the external site.</param>
    /// <returns></returns>
    public Boolean CreateAccount(String TemporaryUserName, String TemporaryPassword)
    {
        CaldaVel.EFTAdhoc.Services.EFTAdhoc.createTemporaryUser(TemporaryUserName, TemporaryPassword);
        return true;
    }

    /// <remarks>
    /// Method Name: FinishAccount
    /// Description: This method completes the temporary account information and logs the transaction.
    /// Assumptions: 
    /// Dependencies: N/A
    /// Origins: none
    /// </remarks>
    /// <returns>Boolean result of logging the transaction.</returns>
    public Boolean FinishAccount(String TemporaryUserName, String TemporaryPassword, String FullName, String Description, String Phone, String Fax,
                                                                        String Email, String Custom1, String Custom2, String Custom3, String Comments,
                                                                        Boolean AllowUploads,
                                                                        String From, String To, String Cc, String Bcc, String Subject, String Body,
                                                                        String arTemporaryUploadedFiles)
    {
        List<EFTFileInfo> lstTempUploadedFiles = new List<EFTFileInfo>();
        if (arTemporaryUploadedFiles.Contains('|'))
        {
            foreach (string e in arTemporaryUploadedFiles.Split('|'))
            {
                if (!String.IsNullOrEmpty(e))
                {
                    lstTempUploadedFiles.Add(new EFTFileInfo(e));
                }
            }
        }
        else
        {
            if (!String.IsNullOrEmpty(arTemporaryUploadedFiles))
            {
                lstTempUploadedFiles.Add(new EFTFileInfo(arTemporaryUploadedFiles));
            }
        }

        // retrieve the client's ip address
        OperationContext context = OperationContext.Current;
        MessageProperties properties = context.IncomingMessageProperties;
        RemoteEndpointMessageProperty endpoint = properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

        CaldaVel.EFTAdhoc.Services.EFTAdhoc.finalizeTemporaryUserInformation(TemporaryUserName, FullName, Description, Phone, Fax, Email, Custom1, Custom2, Custom3, Comments, AllowUploads);
        return CaldaVel.EFTAdhoc.Services.EFTAdhoc.logTransactionToDatabase(endpoint.Address,
                                                                               TemporaryUserName, TemporaryPassword, CaldaVel.EFTAdhoc.Services.EFTAdhoc.GetExpirationDays(),
                                                                               From, To, Cc, Bcc, Subject, Body, lstTempUploadedFiles);
    }


    /// <remarks>
    /// Method Name: SendEmailNotifications
    /// Description: This method sends emails to recipient in the To and Cc fields.
    /// Assumptions: One or more email fields contains one or more email addresses.
    /// Dependencies: N/A
    /// Origins: none
    /// </remarks>
    /// <param name="To">string comma delimited list of recipient email addresses.</param>
    /// <param name="From">string email address of who is distributing the invite.</param>
    /// <param name="Cc">string comma delimited list of recipient email addresses.</param>
    /// <param name="Bcc">string comma delimited list of recipient email addresses.</param>
    /// <param name="Subject">string custom message for the subject line.</param>
    /// <param name="Body">string custom message for the body of the email.</param>
    /// <param name="AllowUploads">boolean representation of Allow Uploads from Generate Account page.</param>
    /// <param name="SendMeCopy">boolean represenation of Send Copy to Me from Generate Account page.</param>
    /// <returns></returns>
    public Boolean SendEmailNotifications(String TemporaryUserName, String TemporaryPassword, String To, String From, String Cc, String Bcc, String Subject, String Body, Boolean AllowUploads, Boolean SendMeCopy, String arTemporaryUploadedFiles)
    {
        List<EFTFileInfo> lstTempUploadedFiles = new List<EFTFileInfo>();

        if (arTemporaryUploadedFiles.Contains('|'))
        {
            foreach (string e in arTemporaryUploadedFiles.Split('|'))
            {
                if (!String.IsNullOrEmpty(e))
                {
                    lstTempUploadedFiles.Add(new EFTFileInfo(e));
                }
            }
        }
        else
        {
            if (!String.IsNullOrEmpty(arTemporaryUploadedFiles))
            {
                lstTempUploadedFiles.Add(new EFTFileInfo(arTemporaryUploadedFiles));
            }
        }

        CaldaVel.EFTAdhoc.Services.EFTAdhoc.sendEmailNotifications(TemporaryUserName, TemporaryPassword, To, From, Cc, Bcc, Subject, Body, AllowUploads, SendMeCopy, lstTempUploadedFiles);

         return true;
    }

    /// <remarks>
    /// Method Name: PrepareAccountforTempUpload
    /// Description: This method prepares the temporary account for uploads.
    /// Assumptions: 
    /// Dependencies: N/A
    /// Origins: none
    /// </remarks>
    /// <returns></returns>
    public Boolean PrepareAccountforTempUpload(String TemporaryUserName)
    {
        CaldaVel.EFTAdhoc.Services.EFTAdhoc.PrepareAccountforTempUpload(TemporaryUserName);
        return true;
    }

    //------------------------------------------------------------------------------------

    // Additional Methods

    public String[] GetDisplayEmail(String id, String email)
    {
        String[] toDisplay = new string[3];
        toDisplay[0] = id;
        toDisplay[1] = EFTAdhoc.GetFriendlyName(email)[1];
        toDisplay[2] = EFTAdhoc.GetFriendlyName(email)[0];
        return toDisplay;
    }


    public Boolean isValidEmailDomain(String email)
    {
        return CaldaVel.EFTAdhoc.Services.EFTAdhoc.isValidEmailDomain(email);
    }


    /// <remarks>
    /// Method Name: isValidEmailAddress
    /// Description: this function returns if the email format is correct
    /// </remarks>
    /// <returns></returns>
    public Boolean isValidEmailAddress(String email)
    {
        return CaldaVel.EFTAdhoc.Services.EFTAdhoc.isValidEmailAddress(email);
    }


    /// <remarks>
    /// Method Name: GetVersionNumber
    /// Description: this mehtod returns the version number.
    /// Assumptions: 
    /// Dependencies: N/A
    /// </remarks>
    /// <returns>string.</returns>
    public static String GetVersionNumber()
    {
        Assembly assembly = Assembly.Load("Caldavel.EFTAdhoc");
        String version = assembly.GetName().Version.ToString();
        return version.Split('.')[0] + "." + version.Split('.')[1];
    }



}
