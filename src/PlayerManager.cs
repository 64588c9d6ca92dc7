/*
 * Hosts a non-cancelable dialog for editing and deleting the FreeboxPlayer rows stored in
 * database.db in the personal folder. OnCreate loads every row into freeboxPlayerList, then builds
 * one editable row per player. Edits write straight into the player objects, and a long press
 * removes a player from the list. Save replaces the whole table with the list contents, while
 * Cancel writes nothing. Both buttons return to MainActivity. A view holder and a list adapter
 * over a player list are also defined here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.TextField;
using SQLite;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace FreeboxTelecommande
{
    [Activity(Label = "@string/app_name", Icon = "@mipmap/ic_launcher", Theme = "@style/CustomDialogTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class PlayerManager : AppCompatActivity
    {
        Utils utils;
        /// <summary>
        /// Working copy shared by the row handlers and Save. The database changes only when Save is
        /// pressed.
        /// </summary>
        List<FreeboxPlayer> freeboxPlayerList;

        AlertDialog playerManagerDialog;
        AppCompatButton playerManagerButtonSave, playerManagerButtonCancel;
        ListView playerManagerListView;

        PlayerManagerAdapter playerManagerAdapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Init();
            DataCreate();
            DialogCreate();
        }

        private void Init()
        {
            utils = new Utils(this);
            freeboxPlayerList = new List<FreeboxPlayer>();
        }

        /// <summary>
        /// An empty table-info result means the table is absent, so the first run creates it and
        /// loads an empty list.
        /// </summary>
        private void DataCreate()
        {
            string databasePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "database.db");

            var db = new SQLiteConnection(databasePath, true);
            TableQuery<FreeboxPlayer> table = db.Table<FreeboxPlayer>();

            if (db.GetTableInfo(table.Table.TableName).Count == 0)
            {
                db.CreateTable<FreeboxPlayer>(CreateFlags.None);
            }

            // Every stored row is loaded once, in table order.
            freeboxPlayerList.AddRange(table);

            db.Close();
        }

        /// <summary>
        /// Must run after DataCreate, because the rows and the empty-state view are chosen from
        /// freeboxPlayerList.
        /// </summary>
        private void DialogCreate()
        {
            View alert = LayoutInflater.From(this).Inflate(Resource.Layout.dialog_player_manager, null);

            this.playerManagerDialog = new AlertDialog.Builder(this, Resource.Style.CustomDialogTheme).Create();
            this.playerManagerDialog.SetView(alert);

            this.playerManagerDialog.SetContentView(alert);
            this.playerManagerDialog.SetCancelable(false);
            this.playerManagerDialog.SetCanceledOnTouchOutside(false);

            playerManagerButtonSave = alert.FindViewById<AppCompatButton>(Resource.Id.playerManagerButtonSave);
            playerManagerButtonCancel = alert.FindViewById<AppCompatButton>(Resource.Id.playerManagerButtonCancel);


            playerManagerButtonSave.Click += PlayerManagerButtonSave_Click;
            playerManagerButtonCancel.Click += PlayerManagerButtonCancel_Click;


            LinearLayout linearList = alert.FindViewById<LinearLayout>(Resource.Id.playerManagerLinearView);
            TextView emptyDataView = alert.FindViewById<TextView>(Resource.Id.emptyDataView);

            if (freeboxPlayerList.Count == 0)
            {
                linearList.Visibility = ViewStates.Gone;
                emptyDataView.Visibility = ViewStates.Visible;
            }
            else
            {

                // With more than 5 players the scroll area is fixed at 85% of the screen height,
                // converted from dp to pixels.
                if (freeboxPlayerList.Count > 5)
                {
                    ScrollView scrollView = alert.FindViewById<ScrollView>(Resource.Id.playerManagerScrollView);

                    // Worked example: a screen 800 dp high at density 2.75 gives 800 × 0.85 × 2.75
                    // = 1870 px.
                    float screenHeight = Resources.Configuration.ScreenHeightDp * 0.85f * Resources.DisplayMetrics.Density;
                    scrollView.LayoutParameters.Height = (int)screenHeight;
                }

                foreach (FreeboxPlayer item in freeboxPlayerList)
                {
                    {
                        // linearList is passed only for layout parameters; the row is attached
                        // later, through AddView.
                        View view = LayoutInflater.From(this).Inflate(Resource.Layout.player_manager_list_item, linearList, false);

                        // Get the new Name, Code and Delete button references
                        TextView twName = view.FindViewById<TextView>(Resource.Id.playerManagerListItemName);
                        twName.Text = item.name;

                        TextInputLayout textInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.playerManagerListItemTextLayout);

                        TextInputEditText twInput = view.FindViewById<TextInputEditText>(Resource.Id.playerManagerListItemInputEdit);
                        twInput.Text = item.code;
                        // The lambda captures this row's item, so each field edits its own player,
                        // in memory only.
                        twInput.TextChanged += (sender, e) =>
                        {
                            item.code = e.Text.ToString();
                        };

                        TextView twDelete = view.FindViewById<TextView>(Resource.Id.playerManagerListItemDelete);
                        // A single tap only shows a hint; deletion needs a long press.
                        twDelete.Click += (e, g) =>
                        {
                            utils.ToastText(this, "Appuyez plus longtemps pour confirmer la suppression", false);
                        };

                        // Removes the player from both the list and the layout, and shows the
                        // empty placeholder once the last row goes. Nothing is deleted from the
                        // database until Save.
                        twDelete.LongClick += (e, g) =>
                        {
                            freeboxPlayerList.Remove(item);

                            linearList.RemoveView(view);

                            if (freeboxPlayerList.Count == 0)
                            {
                                linearList.Visibility = ViewStates.Gone;
                                emptyDataView.Visibility = ViewStates.Visible;
                            }
                        };

                        linearList.AddView(view);
                    }
                }
            }

            this.playerManagerDialog.Show();
        }

        /// <summary>
        /// DeleteAll followed by one Insert per player leaves the table equal to the list, so
        /// removed players disappear and edited codes are stored.
        /// </summary>
        private void PlayerManagerButtonSave_Click(object sender, EventArgs e)
        {
            string databasePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "database.db");

            var db = new SQLiteConnection(databasePath, true);

            db.DeleteAll<FreeboxPlayer>();

            foreach (FreeboxPlayer item in freeboxPlayerList)
            {
                db.Insert(item);
            }
            db.Close();

            // Must come after the inserts, because DialogDismiss clears freeboxPlayerList; in the
            // other order nothing would be saved.
            DialogDismiss();

            utils.ToastText(this, "Les données ont été sauvegardées", false);

            ShowMainActivity();
        }

        /// <summary>
        /// Leaves the database untouched, so unsaved edits and deletions are lost.
        /// </summary>
        private void PlayerManagerButtonCancel_Click(object sender, EventArgs e)
        {
            DialogDismiss();
            ShowMainActivity();
        }

        private void DialogDismiss()
        {
            if (this.playerManagerDialog != null)
            {
                this.freeboxPlayerList.Clear();
                this.playerManagerDialog.Dismiss();
            }
        }

        private void ShowMainActivity()
        {
            Intent mainActivity = new Intent(this, typeof(MainActivity));
            mainActivity.SetFlags(ActivityFlags.ReorderToFront | ActivityFlags.NewTask);
            this.StartActivity(mainActivity);

            OverridePendingTransition(Resource.Animation.anim_back_fade_in, Resource.Animation.anim_left_fade_out);
        }
    }

    /// <summary>
    /// Caches a row's child views so that a recycled row skips the FindViewById lookups.
    /// </summary>
    public class PlayerManagerViewHolder : Java.Lang.Object
    {
        public TextView Name { get; set; }
        public TextInputLayout TextInputLayout;
        public TextInputEditText InputEditText;
        public TextView ButtonDelete { get; set; }
    }

    /// <summary>
    /// Adapter over the given list. Item ids are simply positions, and removals change that list
    /// directly.
    /// </summary>
    class PlayerManagerAdapter : BaseAdapter<FreeboxPlayer>
    {

        List<FreeboxPlayer> playerList;
        float _viewHeight;

        public PlayerManagerAdapter(List<FreeboxPlayer> fbxPlayer)
        {
            this.playerList = fbxPlayer;
        }

        public override FreeboxPlayer this[int position]
        {
            get
            {
                return this.playerList[position];
            }
        }

        public override int Count
        {
            get
            {
                return this.playerList.Count;
            }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public List<FreeboxPlayer> PlayersList()
        {
            return playerList;
        }

        public float ViewHeight()
        {
            return _viewHeight;
        }

        /// <summary>
        /// The holder and the child views' Tag values are set only when a row is first inflated.
        /// Each call then copies those tags into the views' Ids and attaches new handlers.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;
            PlayerManagerViewHolder holder;


            if (view == null)
            {
                view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.player_manager_list_item, parent, false);
                holder = new PlayerManagerViewHolder();

                // Get the new Name and Code references
                holder.Name = view.FindViewById<TextView>(Resource.Id.playerManagerListItemName);
                holder.TextInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.playerManagerListItemTextLayout);
                holder.InputEditText = view.FindViewById<TextInputEditText>(Resource.Id.playerManagerListItemInputEdit);
                holder.ButtonDelete = view.FindViewById<TextView>(Resource.Id.playerManagerListItemDelete);


                holder.Name.Tag = position;
                holder.Name.Text = this.playerList[position].name;

                holder.TextInputLayout.Tag = position;
                holder.InputEditText.Tag = position;
                holder.InputEditText.Text = this.playerList[position].code;

                holder.ButtonDelete.Tag = position;
                view.Tag = holder;
            }
            else
            {
                holder = (PlayerManagerViewHolder)view.Tag;
            }

            // Records the measured height of the last row returned, which ViewHeight exposes. The
            // value is 0 until the view has been measured.
            _viewHeight = view.MeasuredHeight;

            holder.Name.Id = (int)holder.Name.Tag;
            holder.TextInputLayout.Id = (int)holder.TextInputLayout.Tag;
            holder.InputEditText.Id = (int)holder.InputEditText.Tag;
            holder.ButtonDelete.Id = (int)holder.ButtonDelete.Tag;

            holder.InputEditText.TextChanged += (sender, e) =>
            {
                // Writes into the player at the position this call was made for.
                this.playerList[position].code = e.Text.ToString();
            };

            holder.ButtonDelete.Click += (e, g) =>
            {
                Utils utils = new Utils(parent.Context);
                utils.ToastText(parent.Context, "Appuyez plus longtemps pour confirmer la suppression", false);
            };

            // Removes the player at that position from the shared list and asks the list to
            // redraw.
            holder.ButtonDelete.LongClick += (e, g) =>
            {
                this.playerList.Remove(this.playerList[position]);
                NotifyDataSetChanged();
            };

            return view;
        }
    }
}
