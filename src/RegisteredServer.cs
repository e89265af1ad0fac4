namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Контейнер, описывающий зарегистрированное серверное приложение SQL Server.
	/// </summary>
	public class RegisteredServer
	{
		/// <summary>
		/// A plain holder: Name, Login and Password start as null and WinAuth as false. None of the
		/// setters validate their values.
		/// </summary>
		private string m_name;
		private string m_login;
		private string m_password;
		private bool m_winAuth;

		/// <summary>
		/// Создаем экземпляр, описывающий RegisteredServer.
		/// </summary>
		public RegisteredServer()
		{
		}

		/// <summary>
		/// Устанавливает или возвращает имя Registered server.
		/// </summary>
		public string Name 
		{
			get
			{
				return m_name;
			}
			set
			{
				m_name = value;
			}
		}

		/// <summary>
		/// Устанавливает или возвращает имя SQL-логина, необходимого для установления соединения
		/// с сервером.
		/// </summary>
		public string Login 
		{
			get
			{
				return m_login;
			}
			set
			{
				m_login = value;
			}
		}

		/// <summary>
		/// Устанавливает или возвращает пароль SQL-логина, необходимого для установления соединения
		/// с сервером.
		/// </summary>
		public string Password 
		{
			get
			{
				return m_password;
			}
			set
			{
				m_password = value;
			}
		}

		/// <summary>
		/// Устанавливает или возвращает значение, определяющее возможность подключения к серверу
		/// с пом. NT-аутентификации или нет.
		/// </summary>
		public bool WinAuth 
		{
			get
			{
				return m_winAuth;
			}
			set
			{
				m_winAuth = value;
			}
		}
	}
}
