using System;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Remote;
using TorteBex.Library;
using Dormevan.Opc;

namespace Dormevan.LPort.OpcServer
{
    /// <summary>
    /// Запрос с приоритетом.
    /// </summary>
    abstract class Request
    {
        /// <summary>
        /// Краткое имя запроса (в основном для отладки).
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                // Default name is the full type name; subclasses that need shorter log names
                // override it, while HttpBridgeRequest and AdjustTimeRequest keep this default.
                return this.GetType().ToString();
            }
        }

        /// <summary>
        /// Устройство.
        /// </summary>
        public readonly LPortDeviceState Device;

        /// <summary>
        /// Приоритет.
        /// </summary>
        public readonly Priority Priority;

        /// <summary>
        /// Кол-во вызовов Execute().
        /// </summary>
        public volatile int CallsCount;
        /// <summary>
        /// Сколько вызовов Execute() завершилось иключением
        /// </summary>
        public volatile int FailedCallsCount;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public Request(LPortDeviceState device, Priority priority)
        {
            // Device and priority are fixed for the life of the request. Re-queuing after
            // ResetExecutedFlag reuses the same priority.
            this.Device = device;
            this.Priority = priority;
        }

        /// <summary>
        /// Отмечает запрос, как выполненный.
        /// </summary>
        public void Executed(Exception error)
        {
            Executed(error, true);
        }

        /// <summary>
        /// Отмечает запрос, как выполненный.
        /// </summary>
        public void Executed(Exception error, bool callCallback)
        {
            // Only the first call counts; later calls are ignored until ResetExecutedFlag.
            if (!isExecuted)
            {                
                // Subclasses that already invoked their callback pass false to avoid calling it
                // twice.
                if (callCallback)
                    OnExecuted(error);

                // CallsCount counts completed execution cycles, not Execute attempts: it grows
                // only once between two ResetExecutedFlag calls, however often Executed is called.
                CallsCount++;
                if (error != null)
                    FailedCallsCount++;
                // The flag is set after the callback and counters. IsReady therefore still reports
                // true while OnExecuted runs.
                isExecuted = true;
            }
        }

        /// <summary>
        /// Метод, вызываемый, если запрос завершается.
        /// </summary>
        protected virtual void OnExecuted(Exception error)
        { }

        /// <summary>
        /// A new request starts not executed, so IsReady is true until the first Executed call.
        /// </summary>
        volatile bool isExecuted = false;

		/// <summary>
		/// Сбрасывает состояние запроса (после того, как сказал, что он завершен),
		/// т.е. в следующий раз считается, что запрос нужно выполнить
		/// </summary>
		public void ResetExecutedFlag()
		{
			// Lets the same object be scheduled again. CallsCount and FailedCallsCount are not
			// cleared and keep accumulating across cycles.
			isExecuted = false;
		}

		/// <summary>
		/// Проверяет, нужно ли выполнять запрос.
		/// </summary>
		public virtual bool IsReady(DateTime currentTime)
        {
			// The base readiness ignores currentTime. Only the executed flag matters here.
			return !isExecuted;
        }

        /// <summary>
        /// Краткая строковая идентификация запроса (в основном для отладки).
        /// </summary>
        public override string ToString()
        {
            // Priority padded to six characters keeps log columns aligned.
            return string.Format("{0,-6} | {1}", Priority, DisplayName);
        }
	}

    /// <summary>
    /// Запрос чтения конфигурации устройства.
    /// </summary>
    class ConfigReadRequest : Request
    {
        /// <summary>
        /// Shares the display name "ConfigRead" with UserConfigReadRequest. In ToString output the
        /// two differ only by the priority column (Config vs User).
        /// </summary>
        public ConfigReadRequest(LPortDeviceState device) : base(device, Priority.Config) { }


        public override string DisplayName
        {
            get
            {
                return "ConfigRead";
            }
        }
    }

	/// <summary>
	/// Запрос чтения конфигурации устройства по инициативе клиента
	/// </summary>
	class UserConfigReadRequest : Request
	{
		/// <summary>
		/// The client-initiated read runs at Priority.User. The tick is stored as given, without
		/// validation.
		/// </summary>
		public UserConfigReadRequest(LPortDeviceState device, int configChangeTick) : base(device, Priority.User)
		{
			this.ConfigChangeTick = configChangeTick;
		}

		public override string DisplayName
		{
			get
			{
				return "ConfigRead";
			}
		}

		public readonly int ConfigChangeTick;
	}

    /// <summary>
    /// Запрос данных от устройства.
    /// </summary>
    class DaReadRequest : Request
    {
        public readonly DaReadItemRequest ItemRequest;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public DaReadRequest(LPortDeviceState device, DaReadItemRequest itemRequest) : base(device, Priority.DaRequest)
        {
            this.ItemRequest = itemRequest;
        }

        /// <summary>
        /// Cигнализирует об успешном выполнении запроса.
        /// По идее, запрос выполнен, если был вызван callback.
        /// На случай, если это не так, нужно вызвать этот метод.
        /// </summary>
        /// <param name="value">Полученное значение.</param>
        /// <param name="error">Ошибка или null</param>
        public void Executed(OpcValue value, Exception error)
        {
            // Первым вызвать, чтобы не нарушался порядок
            this.ItemRequest.Callback(value, error);
            // The callback already ran with the value, so OnExecuted is suppressed here.
            Executed(error, false);
        }

        protected override void OnExecuted(Exception error)
        {
            // Reached only through Executed(error), so the caller gets no value, just the error.
            this.ItemRequest.Callback(null, error);
        }

        public override string DisplayName
        {
            get
            {
                return "DaRead";
            }
        }
    }

    /// <summary>
    /// Запрос записи данных в устройство.
    /// </summary>
    class DaWriteRequest : Request
    {
        public readonly DaWriteItemRequest ItemRequest;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public DaWriteRequest(LPortDeviceState device, DaWriteItemRequest itemRequest) : base(device, Priority.DaRequest)
        {
            this.ItemRequest = itemRequest;
        }

        protected override void OnExecuted(Exception error)
        {
            this.ItemRequest.Callback(error);
        }

        public override string DisplayName
        {
            get
            {
                return "DaWrite";
            }
        }
    }

    /// <summary>
    /// Запрос чтения DA IItemAdvising'ов.
    /// </summary>
    class DaAdvisingRequest : Request
    {
        /// <summary>
        /// Advising requests carry no callback. Completion only sets the executed flag.
        /// </summary>
        public DaAdvisingRequest(LPortDeviceState device) : base(device, Priority.DaAdvise) { }

        public override string DisplayName
        {
            get
            {
                return "DaAdviseRead";
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as DaAdvisingRequest;
            // Equality by device alone lets a queue hold at most one DA advising request per
            // device.
            return other != null && object.Equals(other.Device, this.Device);
        }
        /// <summary>
        /// The hash uses the device alone, to stay consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return Device.GetHashCode();
        }
    }

    /// <summary>
    /// Запрос данных от устройства.
    /// </summary>
    class HdaReadRequest : Request
    {
        public readonly ServerHdaItemRequest ItemRequest;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public HdaReadRequest(LPortDeviceState device, ServerHdaItemRequest itemRequest) : base(device, Priority.HdaRequest)
        {
            this.ItemRequest = itemRequest;
        }

        /// <summary>
        /// Cигнализирует об успешном выполнении запроса.
        /// По идее, запрос выполнен, если был вызван callback.
        /// На случай, если это не так, нужно вызвать этот метод.
        /// </summary>
        /// <param name="values">Полученное значение.</param>
        /// <param name="error">Ошибка или null</param>
        public void Executed(OpcValue[] values, Exception error)
        {
            // Первым вызвать, чтобы не нарушался порядок
            this.ItemRequest.Callback(values, error);
            // The values callback already ran, so OnExecuted must not send a second, empty one.
            Executed(error, false);
        }

        protected override void OnExecuted(Exception error)
        {
            this.ItemRequest.Callback(null, error);
        }

        public override string DisplayName
        {
            get
            {
                return "HdaRead";
            }
        }
    }

    /// <summary>
    /// Запрос чтения HDA IItemAdvising'ов.
    /// </summary>
    class HdaAdvisingRequest : Request
    {
        public HdaAdvisingRequest(LPortDeviceState device) : base(device, Priority.HdaAdvise) { }

        public override string DisplayName
        {
            get
            {
                return "HdaAdviseRead";
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as HdaAdvisingRequest;
            // One HDA advising request per device, as with DA.
            return other != null && object.Equals(other.Device, this.Device);
        }
        public override int GetHashCode()
        {
            return Device.GetHashCode();
        }
    }

    /// <summary>
    /// Запрос на подключение по http-мосту.
    /// </summary>
    class HttpBridgeRequest : Request
    {
        public string ConnectionRequestId;
        /// <summary>
        /// ConnectionRequestId is a mutable field assigned after construction. Without an Equals
        /// override, two bridge requests are equal only when they are the same object.
        /// </summary>
        public HttpBridgeRequest(LPortDeviceState device) : base(device, Priority.User) { }
    }

    /// <summary>
    /// Запрос корректировки времени.
    /// </summary>
    class AdjustTimeRequest : Request
    {
        /// <summary>
        /// Time adjustment shares Priority.HdaAdvise with HDA advising reads.
        /// </summary>
        public AdjustTimeRequest(LPortDeviceState device) : base(device, Priority.HdaAdvise) { }

        public override bool Equals(object obj)
        {
            var other = obj as AdjustTimeRequest;
            // Equal only to another AdjustTimeRequest for the same device, so a queue keeps at
            // most one per device.
            return other != null && object.Equals(other.Device, this.Device);
        }
        public override int GetHashCode()
        {
            // Type is mixed into the hash so it differs from other per-device requests on the same
            // device.
            return this.Device.GetHashCode() ^ this.GetType().GetHashCode();
        }
    }
}
