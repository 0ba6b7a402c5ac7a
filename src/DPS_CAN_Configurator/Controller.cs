/*
 * Runs a full configuration cycle with one device over J1939. SetModel writes access, production
 * settings, user settings, parameters and tables in a blocking sequence, then resets the device
 * and starts an asynchronous read-back; GetModel starts only that read-back. During reading, each
 * Get operation's Completion handler stores its piece in dModelRx and starts the next request,
 * from production settings through user settings and parameters to tables. The shared counter
 * dError allows three failed attempts per step and is cleared after each success. dFlagVerif
 * decides whether the last handler reports a write (2) or a read (1); a step that fails three
 * times reports 0 with a null model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using interaction_with_equipment.Equipment.Protocol.J1939;
using interaction_with_equipment.Equipment.Operation.J1939;
using Operation = interaction_with_equipment.Equipment.Operation;

namespace DPS_CAN_Configurator
{
    /// <summary>
    /// One run at a time: the address, verify flag, retry counter and received model live in fields
    /// that the completion handlers read, so a second run started before Completion fires shares
    /// them with the first.
    /// </summary>
    class Controller
    {
        #region Private Vars
        private Model dModel;
        /// <summary>
        /// Address for the current run; the read handlers reuse it, cast to byte, for every
        /// follow-up request.
        /// </summary>
        private uint dAdress;
        /// <summary>
        /// True while reading back after SetModel, which selects the 66/77/88 progress steps and
        /// status 2 at the end; false after GetModel, which selects 25/50/75 and status 1.
        /// </summary>
        private bool dFlagVerif;
        private Lang lg; 
        #endregion
        #region This Event
        /// <summary>
        /// Raised once per run: status 0 with a null model after three failures of any step,
        /// otherwise the table handler's status together with dModelRx.
        /// </summary>
        public event FinishExec Completion;
        public delegate void FinishExec(uint status/* 0 - ошибка, 1 - чтение, 2 - запись, 3 - верификация*/, Model model);
        #endregion

        /// <summary>
        /// The Get operations report asynchronously through Completion events wired in the
        /// constructor, while the Set, access and reset operations return a bool from Start that
        /// SetModel uses to decide whether to retry.
        /// </summary>
        Operation.J1939.GetProductionSettingsJ1939 dGetProductionSettings = new Operation.J1939.GetProductionSettingsJ1939();
        Operation.J1939.SetProductionSettingsJ1939 dSetProductionSettings = new Operation.J1939.SetProductionSettingsJ1939();
        Operation.J1939.GetUserSettingsJ1939 dGetUserSettings = new Operation.J1939.GetUserSettingsJ1939();
        Operation.J1939.SetUserSettingsJ1939 dSetUserSettings = new Operation.J1939.SetUserSettingsJ1939();
        Operation.J1939.GetTableJ1939 dGetTable = new Operation.J1939.GetTableJ1939();
        Operation.J1939.SetTableJ19394 dSetTable = new Operation.J1939.SetTableJ19394();
        Operation.J1939.GetParametrJ1939 dGetParametr = new Operation.J1939.GetParametrJ1939();
        Operation.J1939.SetParametrJ1939 dSetParametr = new Operation.J1939.SetParametrJ1939();
        Operation.AccesOperationJ1939 dAccesOperation = new Operation.AccesOperationJ1939(); //для доступа
        Operation.J1939.ResetJ1939 dReset = new Operation.J1939.ResetJ1939();

        #region CBk routines
        /// <summary>
        /// Shared by SetModel's loops and all four read handlers; it counts consecutive failures of
        /// the current step, and reaching 3 means give up.
        /// </summary>
        uint dError = 0;  //переменная состояния ошибочного ответа
        #endregion
        #region Public routines
        /// <summary>
        /// Subscribes the four read handlers once; each handler starts the next read itself, so the
        /// order of the chain is set inside the handlers and not here.
        /// </summary>
        public Controller(Lang l)
        {
            dGetProductionSettings.Completion += DGetPreferences_Completion;
            dGetUserSettings.Completion += DGetPreferencesUser_Completion;
            dGetTable.Completion += DGetTable_Completion;
            dGetParametr.Completion += DGetParametr_Completion;
            lg = l;
        }
        #region Model functions
        /// <summary>
        /// Reused for every read: the handlers overwrite its fields and Completion passes this same
        /// instance each time, so a consumer that keeps it sees later reads change it.
        /// </summary>
        Model dModelRx = new Model();
        /// <summary>
        /// Blocks the calling thread for the whole write phase, including retries and 100 ms
        /// pauses, and returns before the read-back ends; the result arrives only through
        /// Completion.
        /// </summary>
        public void SetModel(Model model, uint password, uint adr)
        {
            dFlagVerif = true;
            dModel = model;
            dAdress = adr;

            Operation.Operation.InProgress(0, lg.Access);
            //доступ
            for (dError = 0; dError < 3; dError++)
                if (dAccesOperation.Start(password, adr))
                    break;
            // The loop leaves dError at 3 only when all three attempts failed; a success breaks
            // out with 0, 1 or 2.
            if (dError == 3)
            {
                Operation.Operation.InProgress(100, lg.Error);
                Completion?.Invoke(0, null);
                return;
            }
            System.Threading.Thread.Sleep(100);
            // Progress rises by 20 as each write phase starts. Production settings receive adr cut
            // to its low 8 bits (0x1F5 becomes 0xF5), while the later writes pass the full value
            // as int.
            Operation.Operation.InProgress(20, lg.WriteProdSettings);
            //запись производственных настроек
            for (dError = 0; dError < 3; dError++)
                if (dSetProductionSettings.Start((int)(byte)adr, model.ProdSettings))
                    break;
            if (dError == 3)
            {
                Operation.Operation.InProgress(100, lg.Error);
                Completion?.Invoke(0, null);
                return;
            }
            System.Threading.Thread.Sleep(100);
            Operation.Operation.InProgress(40, lg.WriteUserSettings);
            //запись пользовательских настроек 
            for (dError = 0; dError < 3; dError++)
                if (dSetUserSettings.Start((int)adr, model.UserSettings))
                    break;
            if (dError == 3)
            {
                Operation.Operation.InProgress(100, lg.Error);
                Completion?.Invoke(0, null);
                return;
            }
            System.Threading.Thread.Sleep(100);
            Operation.Operation.InProgress(60, lg.WriteParam);
            //запись параметров
            for (dError = 0; dError < 3; dError++)
                if (dSetParametr.Start((int)adr, model.Parametr))
                    break;
            if (dError == 3)
            {
                Operation.Operation.InProgress(100, lg.Error);
                Completion?.Invoke(0, null);
                return;
            }
            System.Threading.Thread.Sleep(100);
            Operation.Operation.InProgress(80, lg.WriteTable);
            //запись таблицы
            dError = 0;
            // dError is counted by hand here: types 30 and 31 send model.Table unchanged, type 28
            // first scales the three Table_ tables back to raw values, and any other type sends
            // nothing, so it reaches 3 and fails.
            while (dError < 3)
            {
                if (model.ProdSettings.TypeDevice == 30 || model.ProdSettings.TypeDevice == 31) // для ЦДУ-405
                {
                    if (dSetTable.Start((int)adr, model.Table))
                        break;
                }
                else if (model.ProdSettings.TypeDevice == 28) // для ЦДД-405
                {
                    // Rebuilt on every attempt; Table_ must hold at least three tables.
                    DataTable[] ttemp = new DataTable[3];
                    for (int i = 0; i < 3; i++)
                    {
                        ttemp[i] = InverseConvDataTable(model.Table_[i]);
                    }
                    if (dSetTable.Start((int)adr, ttemp))
                        break;
                }
                dError++;
            }
            if (dError == 3)
            {
                Operation.Operation.InProgress(100, lg.Error);
                Completion?.Invoke(0, null);
                return;
            }
            System.Threading.Thread.Sleep(100);
            // Progress reaches 100% before the read-back starts; the read handlers then set it
            // back to 66, 77 and 88.
            Operation.Operation.InProgress(100, lg.SuccessSave);
            // Resets the device with argument 0xF0. With dError cleared and dFlagVerif still true,
            // the read chain that follows ends with status 2 and the contents the device now
            // holds.
            dReset.Start(0xF0); //перезагрузка
            //чтение записанного для проверки
            dError = 0;
            dGetProductionSettings.Start((byte)adr, 100);
        }
        /// <summary>
        /// Функция выводит запрос на доступ к блоку и получение настроек с блока
        /// </summary>
        /// <param name="adr">Сетевой сетевой адрес устройства</param>
        public bool GetModel(uint password, uint adr)
        {
            // Returns true as soon as the first request is sent, whatever the device does; the
            // data, or status 0, arrives later through Completion.
            System.Diagnostics.Debug.WriteLine("Get Model");
            // Clearing dError and dFlagVerif makes the handler chain count retries from zero and
            // finish with status 1.
            dError = 0;
            dAdress = adr;
            dFlagVerif = false;

            Operation.Operation.InProgress(0, lg.LoadProdSettings);
            //запрос на чтение производственных настроек
            dGetProductionSettings.Start((byte)adr, 100); //100 -- таймаут посылок
            return true;
        }

        /// <summary>
        /// First link of the read chain. A null list counts as a failure and the same request is
        /// sent again until three consecutive failures end the run with status 0; on success
        /// pr[0].pCAN becomes ProdSettings and the user-settings request starts.
        /// </summary>
        private void DGetPreferences_Completion(List<ProdSettingsJ1939_> pr)
        {
            if (pr != null)
            {
                if (dFlagVerif)
                    Operation.Operation.InProgress(66, lg.ReadUserSetiings);
                else
                    Operation.Operation.InProgress(25, lg.ReadUserSetiings);
                dError = 0;
                dModelRx.ProdSettings = pr[0].pCAN;
                dGetProductionSettings.Stop();
                System.Diagnostics.Debug.WriteLine("Производственные настройки получены!");
                dGetUserSettings.Start((byte)dAdress, 100);
            }
            else
            {
                dError++;
                if (dError == 3)
                {
                    Operation.Operation.InProgress(100, lg.Error);
                    Completion?.Invoke(0, null);
                }
                else
                    dGetProductionSettings.Start((byte)dAdress, 100);

            }
        }
        

        /// <summary>
        /// Second link: success is signalled by b instead of a null list, and pr[0] is read only
        /// when b is true.
        /// </summary>
        private void DGetPreferencesUser_Completion(bool b, List<UserSettingsJ1939_> pr)
        {
            if (b)
            {
                if (dFlagVerif)
                    Operation.Operation.InProgress(77, lg.ReadParam);
                else
                    Operation.Operation.InProgress(50, lg.ReadParam);
                dError = 0;
                dGetUserSettings.Stop();
                dModelRx.UserSettings = pr[0].pCAN;
                System.Diagnostics.Debug.WriteLine("Пользовательские настройки получены!");
                dGetParametr.Start((byte)dAdress, 100);
            }
            else
            {
                dError++;
                if (dError == 3)
                {
                    Operation.Operation.InProgress(100, lg.Error);
                    Completion?.Invoke(0, null);
                }
                else
                    dGetUserSettings.Start((byte)dAdress, 100);

            }
        }

        /// <summary>
        /// Third link: stores the parameters and requests the tables. dError is shared, so after
        /// each successful step the count starts again from zero.
        /// </summary>
        private void DGetParametr_Completion(bool b, List<ParametrJ1939_> pr)
        {
            if (b)
            {
                if (dFlagVerif)
                    Operation.Operation.InProgress(88, lg.ReadTable);
                else
                    Operation.Operation.InProgress(75, lg.ReadTable);
                dError = 0;
                dModelRx.Parametr = pr[0].pCAN;
                dGetParametr.Stop();
                System.Diagnostics.Debug.WriteLine("Параметры получены!");
                dGetTable.Start((byte)dAdress, 100);
            }
            else
            {
                dError++;
                if (dError == 3)
                {
                    Operation.Operation.InProgress(100, lg.Error);
                    Completion?.Invoke(0, null);
                }
                else
                    dGetParametr.Start((byte)dAdress, 100);

            }
        }

        /// <summary>
        /// Last link: keeps the raw tables in Table and a scaled copy of the first three in Table_,
        /// then ends the run with status 2 after SetModel or 1 after GetModel.
        /// </summary>
        private void DGetTable_Completion(bool b, List<TableJ1939_> pr)
        {
            if (b)
            {
                dGetTable.Stop();
                dModelRx.Table = pr[0].DataTablCAN;
                dModelRx.Table_ = new DataTable[3];
                // Always converts exactly three tables whatever the device type, so DataTablCAN
                // must hold at least three.
                for (int i = 0; i < 3; i++ )
                {
                    dModelRx.Table_[i] = DirectConvDataTable(pr[0].DataTablCAN[i]);
                }
                System.Diagnostics.Debug.WriteLine("Таблицы получены!");
                if (dFlagVerif)
                {
                    Operation.Operation.InProgress(100, lg.SuccessSave);
                    Completion?.Invoke(2, dModelRx);
                }
                else
                {
                    Operation.Operation.InProgress(100, lg.SuccessRead);
                    Completion?.Invoke(1, dModelRx);
                }
            }
            else
            {
                dError++;
                if (dError == 3)
                {
                    Operation.Operation.InProgress(100, lg.Error);
                    Completion?.Invoke(0, null);
                }
                else
                    dGetTable.Start((byte)dAdress, 100);

            }
        }

        #endregion
        #region Static Func

        /// <summary>
        /// Clone copies the schema but no rows, so column 1 can be retyped to Single while the copy
        /// is still empty. Each row is then rebuilt: column 0 becomes the 1-based row number,
        /// column 1 the source value divided by 1000, and column 2 is copied. The value is parsed
        /// from its string form, so a raw 2500 becomes 2.5.
        /// </summary>
        private DataTable DirectConvDataTable(DataTable dt)
        {
            DataTable dTable = dt.Clone();
            dTable.Columns[1].DataType = Type.GetType("System.Single");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dTable.Rows.Add(new object[3] { i + 1, Convert.ToSingle(dt.Rows[i][1].ToString()) / 1000.0
                                                , dt.Rows[i].ItemArray[2] });
            }
            return dTable;
        }

        /// <summary>
        /// Reverses DirectConvDataTable. Column 1 is retyped to UInt16 and filled with the value
        /// times 1000, so 2.5 goes back to 2500; only values from 0 to 65.535 fit in 16 bits after
        /// scaling. Row numbers are again regenerated from 1.
        /// </summary>
        private DataTable InverseConvDataTable(DataTable dt)
        {
            DataTable dTable = dt.Clone();
            dTable.Columns[1].DataType = Type.GetType("System.UInt16");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dTable.Rows.Add(new object[3] { i+1, Convert.ToSingle(dt.Rows[i][1].ToString()) * 1000
                                                , dt.Rows[i].ItemArray[2] });
            }
            return dTable;
        }

        #endregion
        #endregion
    }
}
