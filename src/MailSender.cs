using System;

namespace Evneno.Email
{
    public class MailSender
    {
    }
}
