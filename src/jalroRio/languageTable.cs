/*
 * Translates user-interface text: an English phrase is looked up in a fixed table and replaced
 * with its counterpart in one of seven languages, and each language also has a text encoding that
 * can be fetched. One integer language index selects the column of language_text_table, the entry
 * of language_type_table and the entry of language_encoding, so all three arrays must keep the
 * same language order. get_languageText returns its input unchanged when no row matches, so an
 * English string missing from the table is shown as it is. All the data is static and is built
 * once, when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace jalroRio
{
    class languageTable
    {
        public static int NUMBER = 2;
        /// <summary>
        /// Display names of the languages, one per column. Its length (7) is also the divisor
        /// get_languageText uses to count rows. Adding a language therefore means adding a name
        /// here, an encoding in language_encoding and a column to every row of language_text_table,
        /// all at the same index.
        /// </summary>
        public static string[] language_type_table = new string[] {
                    "English",
                    "简体中文",
                    "繁体中文",
                    "日本語",
                    "한국어",
                    "Deutsch",
                    "Русскийязык"
        };
        /// <summary>
        /// Encodings indexed by the same language number, with UTF8 at index 0. They are resolved
        /// by Encoding.GetEncoding when the static initializer runs. If the runtime does not
        /// recognise one of these code-page names, GetEncoding throws and the type initializer
        /// fails. Every later use of languageTable then throws TypeInitializationException, even
        /// the text lookup. On .NET Core and later, code pages such as gb2312 exist only after an
        /// encoding provider has been registered.
        /// </summary>
        public static Encoding[] language_encoding = new Encoding[] {
                    Encoding.UTF8,
                    Encoding.GetEncoding("gb2312"),
                    Encoding.GetEncoding("big5"),
                    Encoding.GetEncoding("shift_jis"),
                    Encoding.GetEncoding("ks_c_5601-1987"),
                    Encoding.GetEncoding("x-IA5-German"),
                    Encoding.GetEncoding("IBM880")
        };

        public static string[,] language_text_table = new string[,]{ //text string number  englisg  中文 繁體  日本 한국  German Russian
                { "Downloading firmware,Please keep on line","正在下载固件，請耐心等待","正在下載固件，請耐心等待","ファームウェアをダウンロードしています","고물 다운로드 중","Firmware wird heruntergeladen","Загрузка прошивки"},
                { "Key Maps","按键","按鍵","キー","버튼","Schlüssel","клавиша\u00A0"},
                { "key Macro","按键宏","按鍵宏","マクロキー","매크로 키","Macro Button","макроклавиша"},
                { "Current Version","当前版本","當前版本","現在のバージョン","현재 버전","Aktuelle Version","текущая версия"},
                { "Version","版本","版本","バージョン","버전","Ausführung","версия"},
                { "Date","日期","日期","日付","날짜","Datum","дата"},
                { "Update Info","更新信息","更新信息","更新情報","정보 업데이트","Informationen","сведения"},
                { "Name","名称","名稱","名称","이름","Name","имя"},
                { "Info","信息","信息","メッセージ","정보","Informationen","сведения"},
                { "Index","序号","序號","索引","인덱스","Indizes","индекс"},
                { "USB Dongle","USB 接收器","USB 接收器","USB ドングル","암호개","Dongle","приёмник"},
                { "Wired Device","有线设备","有線設備","有線デバイス","유선 설비","Kabelgebundenes Gerät","\u00A0устройство\u00A0"},
                { "Update Mode","更新模式","更新模式","更新モード","업데이트 모드","Modus aktualisieren","Обновить"},
                { "Connected Devices","已连接设备","已連接設備","接続されたデバイス","연결 장치","Verbundenes Gerät","подключённое устройство"},
                { "All Devices","所有设备","所有設備","すべてのデバイス","모든 장치","Alle Geräte","Все устройства"},
                { "Firemwire Update","固件更新","固件更新","更新","업데이트","Zu aktualisieren","Обновить"},
                { "List","表","表","リスト","목록","Liste","список"},
                { "Re-power on device and press any key to connect usb dongle","重启设备，按下任何按键连接USB接收器","重啓設備，按下任何按鍵連接USB接收器","デバイスを再オープンし、接続するUSB","장치 재개, 연결USB","Gerät neu starten, verbinden USB Dongle","повторное открытие, соединение USB"},
                { "Click to go into device's firmware update page","点击进入固件更新页面","點擊進入固件更新頁面","ファームウェア更新ページに入るにはクリックしてください。","클릭 플러그인 업데이트 페이지","Klicken Sie, um die Firmware-Update-Seite einzugeben","Щёлкните на вкладке обновления прошивки"},
                { "Firmware","固件","固件","ファームウェア","고물","Firmware","крепление"},
                { "More","更多","更多","その他","더","Mehr","больше"},
                { "Current Bootloader Version","当前升级固件版本","當前升級固件版本","現在のブートローダーバージョン","현재 불러오기 프로그램 버전","Current Bootloader Version","Загрузить версию текущей программы"},
                { "Host","主机","主機","ホスト","호스트","Rechner","узел"},
                { "Config","配置","配置","設定","배치","Konfiguration","Настройка"},
                { "Backlight","背光灯","背光燈","バックライト","배광","Hintergrundbeleuchtung","засвет"},
                { "Wheel","滚轮","滾輪","ローラー","롤러","Walzen","ролик"},
                { "Game Key","游戏键","游戲鍵","ゲームキー","게임 키","Schlüssel zum Spiel","клавиша"},
                { "Config Files","配置文件","配置文件","設定ファイル","프로필","Dateien konfigurieren","файл конфигурации"},
                { "Import","导入","導入","輸入","수입","Importieren","Импорт"},
                { "Export","导出","導出","エクスポート","출구","Exportieren","выход"},
                { "Default","默认","默認","リセット","초기화","Default","сбросить"},
                { "Report Rate","报告率","報告率","報告率","보고율","Bericht Rate","процент отчетов"},
                { "Type","类型","類型","タイプ","유형","Typ","тип"},
                { "Address","地址","地址","アドレス","주소","Adresse","адрес"},
                { "Mode","模式","模式","モード","모드","Muster","режим"},
                { "Color type","颜色类型","顔色類型","色の種類","색상 종류","Art der Farbe","Тип цвета"},
                { "Select Key Info","已选按键信息","已選按鍵信息","選択したキー情報","선택한 키 정보","Ausgewählte Schlüsselinformationen","Выберите сообщение ключа"},
                { "Bootloader","固件升级","固件升級","ブートローダー。","다운로드 프로그램.","Bootloader","Загрузить программу."},
                { "Firmware will be updated to","固件将升至","固件升級至","ファームウェアはバージョンにアップします。","고물 이 버전 으로 올라갈 것이다","Firmware wird auf Version aufgerüstet","крепежные элементы будут добавлены в версию"},
                { "Don't pull USB","不可拔出USB","不可拔出USB","USBを引くな","USB 를 뽑지 마세요.","Nicht USB ziehen","Не выводить USB"},
                { "Don't power off device","不可关掉设备","不可關閉設備電源","デバイスを電源オフしない","장치 전원 닫지 마세요","Macht das Gerät nicht aus","не отключать питание устройства"},
                { "Waiting for USB re-start","等待USB重启","等到USB重啓","USBの再起動を待つ","USB 재개 대기","Warten Sie, bis USB neu startet","ожидание перезагрузки USB"},
                { "Finish to read device config data","完成读取设备配置信息","完成讀取設備配置信息","デバイス設定データを読み終える","읽기 장치 설정 데이터 완료","Fertigstellen zum Lesen von Gerätekonfigurationsdaten","завершить чтение данных конфигурации устройства"},
                { "Not Pair","无配对","無配對","ペアリングなし","짝짝이 없음","Keine Paarung","не иметь пары"},
                { "Update mode has started，repower you device close with USB","更新已开启，靠近USB接收器重启设备","更新已開啓，靠近USB重啓設備","更新がオープンしました。USB受信機の近くでデバイスを再起動します。","업데이트 시작, USB 접수기 재개 장치","Update eingeschaltet, Neustart des Gerätes in der Nähe des USB-Empfängers","обновление запущено, рядом с приёмником USB перезагрузить устройство"},
                { "Downloading update file Version","正在下载固件 版本","正在下載固件 版本","ファームウェアのバージョンをダウンロードしています。","고물 파일 버전 다운로드 중","Firmware-Dateiversion wird heruntergeladen","Загружается версия файла"},
                { "Please, be patient","请耐心等待","請耐心等待","気長に待つ","참을성 있게 기다리다","Warten Sie geduldig.","терпеливо ждать"},
                { "Start loading device configuration data","开始加载设备配置资料","開始加載設備配置資料","デバイス設定資料の読み込みを開始します。","장치 프로필 시작","Starten Sie das Laden von Konfigurationsdaten","Начать загрузку конфигурации устройства"},
                { "Key Config","按键配置","按鍵配置","キーの設定","키 설정","Konfiguration der Schlüssel","Настройка клавиш"},
                { "Mute","静音","靜音","ミュート","음소거","Mute","Звук выключен"},
                { "Vol","音量","音量","音量","음량","Vol","громкость"},
                { "Next","下一首","下一首","次の曲","다음 곡","Der nächste.","Следующая глава"},
                { "Preview","上一首","上一首","前の曲","이전","Der Letzte.","предыдущий"},
                { "Play/Pause","播放/暂停","播放/暫停","開始/停止","재생 / 일시정지","Wiedergabe/Pause","Воспроизведение / пауза"},
                { "Media","媒体","媒體","メディア","미디어","Medien","медиа"},
                { "Email","电子邮箱","電子郵箱","電子メール","이메일","Email","электронная почта"},
                { "Search","查找","查找","検索","찾다","lookup","поиск"},
                { "Browser","浏览器","瀏覽器","ブラウザ","브라우저","Browser","браузер"},
                { "Computer","我的电脑","我的電腦","コンピュータ","컴퓨터","Computer","компьютер"},
                { "Calc","计算器","計算機","計算機","계산기","Rechner","калькулятор"},
                { "Main Click","主要点击","主要點擊","基本クリック","기본클릭","Basic Klick","основной щелчок"},
                { "Secondary Click","次要点击","次要點擊","右ボタン","보조클릭","Rechts klicken","ты"},
                { "Wheel Click","滚轮点击","滾輪點擊","クリック","휠클릭","Klicken Sie auf Rolle","роликовый щелчок"},
                { "Forward","前进","前進","前へ進む","앞으로","Vorwärts","вперёд"},
                { "Backward","后退","後退","後へ下がる","뒤로","Weg da!","отступать"},
                { "Keyboard","键盘","鍵盤","キーボード","키보드","Tastatur","клавиатура"},
                { "Mice","鼠标","鼠標","マウス","마우스","Maus","мышь"},
                { "Multi Key","流水键","流水鍵","マルチキー","다중 키","Multi Key","клавиша"},
                { "Start","开始","開始","開始","시작하다","Start","Начало"},
                { "OK","OK","OK","OK","OK","OK","OK"},
                { "Reset","重置","重置","リセット","초기화","Zurücksetzen","сбросить"},
                { "Button","按键","按鈕","キー","버튼","Schlüssel","клавиша"},
                { "Enable","使能","使能","有効化","사용하다","Aktivieren","Включено"},
                { "Scroll","滚动","滾動","スクロール","구르다","Scrollen","Scroll"},
                { "Macro","宏定义","宏定義","マクロ","거대","Makro","обширный"},
                { "Record","记录","記錄","記録","레코드","Aufnahme","запись"},
                { "Repeat value is invalid","重发数据格式错误","重發數據格式錯誤","再送データフォーマットが間違っています。","데이터 형식이 맞지 않다","Format der Übertragungsdaten ist falsch","Ошибка при повторном представлении данных"},
                { "Delay time value is invalid","延时数据格式错误","延時數據格式錯誤","遅延データフォーマットが間違っています。","지연 데이터 형식","Falsches Format der Verzögerungsdaten","несвоевременный формат данных"},
                { "Stop","停止","停止","停止","멈추다","Hör auf!","остановить"},
                { "Combination Key","组合键","組合鍵","結合キー","조합 키","Kompositärer Schlüssel","комбинационный ключ"},
                { "Key Funtion","按键功能","按鍵功能","キー機能","키 기능","Funktion des Schlüssels","клавишная функция"},
                { "None","无","無","なし","없다","Keine","Нет"},
                { "Macro Key","宏定义键","宏定義鍵","マクロキー","매크로 키","Makro Schlüssel","макроклавиша"},
                { "Media Key","媒体键","媒體鍵","メディアキー","미디어 키","Media Key","ключ медиа"},
                { "ReTry","重试","重試","再試行","다시 시도하다","Wiederholung","повторная попытка"},
                { "All","全部","全部","すべて","몽땅","Alle","все"},
                { "Free","释放","釋放","釈放する","석방하다","Freigabe","освобождение"},
                { "Capture Key","采集按鍵","采集按键","キャプチャキー","키 포착","Schlüssel zur Aufnahme","ключ захвата"},
                { "Mice macro","鼠标宏","鼠標宏","マウスマクロ","마우스 매크로","Makro für Mäuse","макросы Mike"},
                { "Home","主页","主頁","ホームページ","홈페이지","Home","жилище"},
                { "Format Error","格式错误","格式錯誤","フォーマットエラー","형식 오류","Fehler beim Format","ошибка формата"},
                { "Firmware has been update to","固件更新至","固件更新至","ファームウェアの更新","업데이트 ","Firmware-Update auf"," обновить прошивку  "},

        };

        

        /// <summary>
        /// Returns the encoding for a language index without a range check. Any lan outside 0..6
        /// throws IndexOutOfRangeException.
        /// </summary>
        static public Encoding get_lan_encoding(int lan)
        {
            return language_encoding[lan];
        }
        /// <summary>
        /// Translates an English phrase into language lan by a linear scan of column 0. If no row
        /// matches, str comes back unchanged. A null str matches no key and returns null. lan is
        /// only used once a match is found. An out-of-range lan therefore throws
        /// IndexOutOfRangeException for a known phrase but is ignored for an unknown one.
        /// </summary>
        static public string get_languageText(string str, int lan)
        {
            string str_ret = str;
            // Length of a rectangular array counts every cell, so dividing by the seven language
            // names gives the row count. For example, 3 rows would give a Length of 21, and 21 / 7
            // = 3. The result is only right while language_type_table has exactly one entry per
            // table column.
            int string_number = languageTable.language_text_table.Length / languageTable.language_type_table.Length;
            for (int i = 0; i < string_number; i++)
            {
                // String == is an ordinal, case-sensitive comparison. A stray trailing space or a
                // different capital letter makes the match fail, and the English text is returned
                // instead.
                if (languageTable.language_text_table[i, 0] == str)
                {
                    // lan picks the column. Index 0 gives back the English key itself; 6 gives the
                    // last language.
                    str_ret = languageTable.language_text_table[i, lan];
                    // Stopping here means the first row wins if the same English key ever appears
                    // twice in column 0.
                    break;
                }
            }
            return str_ret;
        }
    }
}
