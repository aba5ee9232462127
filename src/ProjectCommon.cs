/*
 * Builds and queues project notifications through two channels: emails go to the email gateway
 * queue, and client messages go to the message server queue. For participants, subject and body
 * text are chosen by message type in MakeSubject and MakeBody; for users, MakeUserSubject and
 * MakeUserBody do the same. GenerateEmailBody then fills the loaded HTML template with that text.
 * Both email senders catch and log any exception, so they never fail their caller. Of the
 * SendProjectMessage overloads, only the one addressed by contact ids catches its errors; the
 * others let them reach the caller.
 */
namespace PELDEBEX.ServerCluster.Project {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Text;

  using log4net;

  using PELDEBEX.Library.CommonLibrary;
  using PELDEBEX.ServerCluster.Client;
  using PELDEBEX.ServerCluster.Database;
  using PELDEBEX.ServerCluster.Entity;
  using PELDEBEX.ServerCluster.Event;
  using PELDEBEX.ServerCluster.Message.Delegate;
  using PELDEBEX.ServerCluster.Property;
  using PELDEBEX.ServerCluster.Server;

  public class ProjectCommon {
    private static readonly ILog m_logger
      = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// send email to participants
    /// </summary>
    /// <param name="access">database access instance</param>
    /// <param name="projectParticipants">All project participants</param>
    /// <param name="messageType">project messageType</param>
    /// <param name="project">project instance</param>
    /// <param name="changedProjectParticipants">new project participants</param>
    public static void SendEmailToParticipants(
      Access access,
      IList<ProjectParticipant> projectParticipants,
      ProjectMessageType messageType,
      Project project,
      IList<ProjectParticipant> changedProjectParticipants) {
      // Everything runs under one catch, so a failure part way through logs the error and stops,
      // while emails queued before it stay queued.
      try {
        DateTime start = System.DateTime.UtcNow;
        m_logger.DebugFormat("start sendEmailToParticipants at {0}", start);
        // Keyed by address string so each address gets one email; if two notifying participants
        // share a default address, the later one overwrites the earlier and only it is used for
        // the name.
        Hashtable emailProject = new Hashtable();

        m_logger.Debug("ProjectCommon:begin to dump email address.");
        foreach (var projectParticipant in projectParticipants) {
          // Participants with SendNotification false are skipped, as are those whose default email
          // lookup returns null.
          if (projectParticipant.SendNotification == false) {
            continue;
          }
          var email = EmailAddressOps.ReadDefault(access, projectParticipant.ParticipantEntity);
          if (email != null) {
            m_logger.Debug(email.Address);
            emailProject[email.Address] = projectParticipant;
          }
        }
        m_logger.Debug("ProjectCommon:end of dump email address.");
        // Hashtable enumeration order is unspecified, so emails are queued in no particular
        // participant order.
        foreach (object emailAddress in emailProject.Keys) {
          var projectParticipant = (ProjectParticipant)emailProject[emailAddress];

          string participantName = null;
          // Only add and remove messages name a changed participant, and only the first entry of
          // changedProjectParticipants is used. An empty list throws here and ends in the catch,
          // so no emails are sent. For other types participantName stays null.
          if (messageType == ProjectMessageType.AddParticipant
            || messageType == ProjectMessageType.RemoveParticipant) {
            participantName = EntityOps.GetEntityName(access,
              changedProjectParticipants[0].ParticipantEntity);
          }
          string subject = MakeSubject(project.Name,
            participantName,
            messageType);
          // The recipient's entity name fills the body's greeting slot; the actual delivery
          // address comes from the Hashtable key.
          string to = EntityOps.GetEntityName(access,
            projectParticipant.ParticipantEntity);
          string htmlBody = MakeBody(to,
            subject,
            project.Name,
            participantName,
            messageType);
          // Sender is always Constants.ContactEmail, and the body is sent as HTML.
          MailMsgShort msg = new MailMsgShort(subject,
            // string subject,
            Constants.ContactEmail,
            // string fromEmail,
            (string)emailAddress,
            // string toEmail,
            htmlBody,
            // string bodyTxt,
            EmailBodyType.Html);
          //	EmailBodyType bodyType);

          MessageEventArgs mea = new MessageEventArgs(msg);

          // The email is only queued for the gateway here; delivery happens outside this method.
          ProcessMessage.SendMessage(Constants.ToEmailGatewayQueuePath,
            "Sending Project notify email",
            mea);

          DateTime end = System.DateTime.UtcNow;
          m_logger.DebugFormat("End sendEmailToParticipants at {0}, use {1} million seconds",
            end, (end - start).TotalMilliseconds);
        }
      } catch (Exception e) {
        m_logger.Error("Email failed" + e.Message);
      }
    }

    /// <summary>
    /// Sends one email per dictionary entry, using the key's address and a "First Last" name from
    /// the value. Unlike the participant variant, there is no SendNotification filter and no
    /// address deduplication beyond the dictionary keys. Exceptions are caught and logged.
    /// </summary>
    public static void SendEmailToUsers(Access access,
      ProjectMessageType messageType,
      Project project,
      Dictionary<EmailAddress, UserShort> changedProjectUsers) {
      try {
        m_logger.DebugFormat("start sendEmailToUsers for {0} users ",
          changedProjectUsers.Count);

        foreach (var item in changedProjectUsers) {
          string to = string.Format("{0} {1}",
            item.Value.FirstName,
            item.Value.LastName);
          // Only CreateProject and AddParticipant produce text; any other type queues an email
          // with an empty subject and body.
          string subject = MakeUserSubject(project.Name,
            messageType);
          string participantName = to;
          string htmlBody = MakeUserBody(participantName,
            subject,
            project.Name,
            messageType);
          MailMsgShort msg = new MailMsgShort(subject,
            // string subject,
            Constants.ContactEmail,
           // string fromEmail,
           item.Key.Address,
           // string toEmail,
           htmlBody,
           // string bodyTxt,
            EmailBodyType.Html);
          //	EmailBodyType bodyType);

          MessageEventArgs mea = new MessageEventArgs(msg);

          ProcessMessage.SendMessage(Constants.ToEmailGatewayQueuePath,
            "Sending Project notify email to users",
            mea);
          DateTime end = System.DateTime.UtcNow;
          m_logger.DebugFormat("End sendEmailToUsers at {0}, user {1} million seconds",
            end, to);
        }
      } catch (Exception e) {
        m_logger.Error("Email failed" + e.Message);
      }
    }

    /// <summary>
    /// Picks a subject by message type; participantName is used only for add and remove. For
    /// example, AddParticipant with project "Alpha" and participant "P1" gives "New Participant
    /// 'P1' has been added to project 'Alpha'." Unlisted types return an empty string.
    /// </summary>
    private static string MakeSubject(
      string projectName,
      string participantName,
      ProjectMessageType messageType) {
      if (messageType == ProjectMessageType.CreateProject) {
        return string.Format("Project '{0}' has been created.",
          projectName);
      } else if (messageType == ProjectMessageType.DeleteProject) {
        return string.Format("Project '{0}' has been deleted.",
          projectName);
      } else if (messageType == ProjectMessageType.SuspendProject) {
        return string.Format("Project '{0}' has been suspended.",
          projectName);
      } else if (messageType == ProjectMessageType.ResumeProject) {
        return string.Format("Project '{0}' has been restored.",
          projectName);
      } else if (messageType == ProjectMessageType.AddRelation) {
        return string.Format("A relation has been added to project '{0}'.",
          projectName);
      } else if (messageType == ProjectMessageType.AddParticipant) {
        return string.Format("New Participant '{0}' has been added to project '{1}'.",
          participantName, projectName);
      } else if (messageType == ProjectMessageType.RemoveParticipant) {
        return string.Format("Participant '{0}' has been removed from project '{1}'.",
          participantName, projectName);
      } else {
        return string.Empty;
      }
    }

    private static string MakeUserSubject(
      string projectName,
      ProjectMessageType messageType) {
      if (messageType == ProjectMessageType.CreateProject) {
        return string.Format("New project '{0}' was created",
          projectName);
      } else if (messageType == ProjectMessageType.AddParticipant) {
        return string.Format("Project '{0}' has been modified",
          projectName);
      } else {
        return string.Empty;
      }
    }

    /// <summary>
    /// AddParticipant and CreateProject both get the same "You have been added" description, since
    /// the recipient is the user being added in either case.
    /// </summary>
    private static string MakeUserBody(string to,
      string subject,
      string projectName,
      ProjectMessageType messageType) {
      if (messageType == ProjectMessageType.AddParticipant
        || messageType == ProjectMessageType.CreateProject
        ) {
        return GenerateEmailBody(to,
            subject,
            string.Format("You have been added to project '{0}'.",
            projectName)
            );
      } else {
        return string.Empty;
      }
    }

    /// <summary>
    /// Covers the same message types as MakeSubject; the description line is worded slightly
    /// differently from the subject, and unlisted types yield an empty body.
    /// </summary>
    private static string MakeBody(
      string to,
      string subject,
      string projectName,
      string participantName,
      ProjectMessageType messageType) {
      if (messageType == ProjectMessageType.AddParticipant) {
        return GenerateEmailBody(to,
          subject,
          string.Format("New Participant '{0}' has been added to project {1}.",
          participantName,
          projectName)
          );
      } else if (messageType == ProjectMessageType.CreateProject) {
        return GenerateEmailBody(to,
          subject,
          string.Format("The project '{0}' has been created.",
          projectName)
          );
      } else if (messageType == ProjectMessageType.DeleteProject) {
        return GenerateEmailBody(to,
          subject,
          string.Format("The project {0} has been deleted.",
          projectName)
          );
      } else if (messageType == ProjectMessageType.ResumeProject) {
        return GenerateEmailBody(to,
          subject,
          string.Format("The project {0} has been restored..",
          projectName)
        );
      } else if (messageType == ProjectMessageType.SuspendProject) {
        return GenerateEmailBody(to,
          subject,
          string.Format("The project {0} has been suspended..",
          projectName)
          );
      } else if (messageType == ProjectMessageType.AddRelation) {
        return GenerateEmailBody(to,
          subject,
          string.Format("A relation has been added to project {0}.",
          projectName)
          );
      } else if (messageType == ProjectMessageType.RemoveParticipant) {
        return GenerateEmailBody(to,
          subject,
          string.Format("Participant '{0}' has been removed from project {1}.",
          participantName, projectName)
          );
      } else {
        return string.Empty;
      }
    }

    private static string GenerateEmailBody(string to,
      string subject,
      string description) {
      // 4096 is only the starting capacity; the builder grows if the template and the text need
      // more.
      StringBuilder sb = new StringBuilder(4096);
      string msg = LoadTemplate();
      sb.Append(msg);
      // Each Replace swaps every occurrence, in the order {0}, {1}, {2}, so a subject or name
      // containing a later placeholder token would itself be substituted.
      sb.Replace("{0}",
        subject);
      sb.Replace("{1}",
        to);
      sb.Replace("{2}",
        description);
      return sb.ToString();
    }

    private static string LoadTemplate() {
      // The template is loaded again on every GenerateEmailBody call, which means once per email,
      // using a path relative to this assembly.
      return EmailTemplate.loadTemplate(Assembly.GetExecutingAssembly(),
        "Template\\ProjectNotice.htm");
    }

    /// <summary>
    /// The only overload that addresses contact ids, through ToContactIds, and the only one that
    /// catches and logs send failures instead of throwing.
    /// </summary>
    public static void SendProjectMessage(Guid[] contactIds,
      ProjectClientRecord projectClientRecord) {
      try {
        string msg = string.Format("{0} Event: [{1}]",
          "Project",
          projectClientRecord.ProjectMessageType);
        MessageEventArgs eventArgs = new MessageEventArgs(MessageType.UserMessage,
          projectClientRecord);
        eventArgs.ToContactIds = contactIds;
        ProcessMessage.SendMessage(Constants.ToMsgServerQueuePath,
          msg,
          eventArgs);
      } catch (Exception exp) {
        m_logger.Error("Failed to send project message!", exp);
      }
    }

    public static void SendProjectMessage(ProjectClientRecord projectClientRecord,
      Guid userId,
      string message) {
      string msg = string.Format("{0} Event: [{1}]",
        "Project",
        projectClientRecord.ProjectMessageType);
      // Writes the text onto the caller's record itself, so the same object carries
      // ExceptionMessage afterwards.
      projectClientRecord.ExceptionMessage = message;
      MessageEventArgs eventArgs = new MessageEventArgs(MessageType.UserMessage,
        projectClientRecord) {
        ToUserIds = new Guid[] {
          userId
        }
      };
      ProcessMessage.SendMessage(Constants.ToMsgServerQueuePath,
        msg,
        eventArgs);
    }

    public static void SendProjectMessage(ProjectClientRecord projectClientRecord,
      Guid userId) {
      string msg = string.Format("{0} Event: [{1}]",
        "Project",
        projectClientRecord.ProjectMessageType);
      MessageEventArgs eventArgs = new MessageEventArgs(MessageType.UserMessage,
        projectClientRecord) {
        ToUserIds = new Guid[] {
          userId
        }
      };
      ProcessMessage.SendMessage(Constants.ToMsgServerQueuePath,
        msg,
        eventArgs);
    }

    /// <summary>
    /// Sends one message to all given user ids. Exceptions propagate, which in MoveParticipant
    /// triggers the rollback.
    /// </summary>
    public static void SendProjectMessage(ProjectClientRecord projectClientRecord,
      Guid[] userIds) {
      string msg = string.Format("{0} Event: [{1}]",
        "Project",
        projectClientRecord.ProjectMessageType);
      MessageEventArgs eventArgs = new MessageEventArgs(MessageType.UserMessage,
        projectClientRecord);
      eventArgs.ToUserIds = userIds;
      ProcessMessage.SendMessage(Constants.ToMsgServerQueuePath,
        msg,
        eventArgs);
    }
  }
}
